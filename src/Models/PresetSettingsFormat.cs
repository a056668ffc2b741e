using System.Windows.Media;

namespace TextbookGUI.Models
{
    /// <summary>
    /// A style preset. ForegroundColor is the colour shown, which the theme may change;
    /// ChoosenForegroundColor keeps the user's pick, Black unless one is made. The brushes follow
    /// the colours.
    /// </summary>
    public class PresetSettingsFormat : NotifyingObject
    {
        private string _name;
        private string _aligment;
        private double _fontSize;
        private bool _isBold;
        private bool _isItalic;
        private FontFamily _fontFamily;
        private Color _foregroundColor;
        private Color _choosenForegroundColor = Colors.Black;
        private Color _backgroundColor;
        private int _functionKey;
        private byte _presetIndex;
        private bool _isNameEditable;
        private string _paragraphStyleID = "";
        private bool _isActive;

        public string Name { get => _name; set => Set(ref _name, value); }
        public string Aligment { get => _aligment; set => Set(ref _aligment, value); }
        public double FontSize { get => _fontSize; set => Set(ref _fontSize, value); }
        public bool IsBold { get => _isBold; set => Set(ref _isBold, value); }
        public bool IsItalic { get => _isItalic; set => Set(ref _isItalic, value); }
        public FontFamily FontFamily { get => _fontFamily; set => Set(ref _fontFamily, value); }

        public Color ForegroundColor
        {
            get => _foregroundColor;
            set
            {
                if (Set(ref _foregroundColor, value)) OnPropertyChanged(nameof(ForegroundBrush));
            }
        }

        public Color ChoosenForegroundColor { get => _choosenForegroundColor; set => Set(ref _choosenForegroundColor, value); }

        public Color BackgroundColor
        {
            get => _backgroundColor;
            set
            {
                if (Set(ref _backgroundColor, value)) OnPropertyChanged(nameof(BackgroundBrush));
            }
        }

        public Brush ForegroundBrush => new SolidColorBrush(ForegroundColor);
        public Brush BackgroundBrush => new SolidColorBrush(BackgroundColor);

        /// <summary>The number n of the key Fn that applies the preset.</summary>
        public int FunctionKey { get => _functionKey; set => Set(ref _functionKey, value); }
        public byte PresetIndex { get => _presetIndex; set => Set(ref _presetIndex, value); }
        public bool IsNameEditable { get => _isNameEditable; set => Set(ref _isNameEditable, value); }
        /// <summary>The Word style mapped to this preset; empty when none is.</summary>
        public string ParagraphStyleID { get => _paragraphStyleID; set => Set(ref _paragraphStyleID, value); }
        /// <summary>True while the selected line follows this preset.</summary>
        public bool IsActive { get => _isActive; set => Set(ref _isActive, value); }

        public override string ToString() => Name;
    }
}
