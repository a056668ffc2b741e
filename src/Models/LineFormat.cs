using System.Text.Json.Serialization;
using System.Windows;
using System.Windows.Media;

namespace TextbookGUI.Models
{
    /// <summary>
    /// One script line: its text, formatting and optional cue link. Every property raises
    /// PropertyChanged, so an edit marks the book dirty and the view follows. The book's JSON
    /// keeps the colours as ForegroundColor and BackgroundColor and the font by name; the brushes,
    /// the red dot and the error mark are not stored.
    /// </summary>
    public class LineFormat : NotifyingObject
    {
        private string _text;
        private int _lineNumber;
        private byte _styleIndex;
        private string _aligment;
        private double _fontSize;
        private FontFamily _fontFamily;
        private bool _isBold;
        private bool _isItalic;
        private Brush _foreground;
        private Brush _background;
        private string _cueID;
        private string _cueListID;
        private string _cueType;
        private uint _number;
        private Lineoption _cueOption;
        private bool _checkIsWait;
        private Visibility _redDotVisible = Visibility.Hidden;
        private Brush _lineErrorBrush = Brushes.Transparent;

        public string Text { get => _text; set => Set(ref _text, value); }
        public int LineNumber { get => _lineNumber; set => Set(ref _lineNumber, value); }
        /// <summary>Index of the preset the line follows; 99 marks a line formatted by hand.</summary>
        public byte StyleIndex { get => _styleIndex; set => Set(ref _styleIndex, value); }
        public string Aligment { get => _aligment; set => Set(ref _aligment, value); }
        public double FontSize { get => _fontSize; set => Set(ref _fontSize, value); }
        [JsonConverter(typeof(FontFamilyJsonConverter))]
        public FontFamily FontFamily { get => _fontFamily; set => Set(ref _fontFamily, value); }
        public bool IsBold { get => _isBold; set => Set(ref _isBold, value); }
        public bool IsItalic { get => _isItalic; set => Set(ref _isItalic, value); }

        [JsonIgnore]
        public Brush Foreground { get => _foreground; set => Set(ref _foreground, value); }
        [JsonIgnore]
        public Brush Background { get => _background; set => Set(ref _background, value); }

        /// <summary>The colour of Foreground; setting it gives the line a brush of that colour.</summary>
        [JsonConverter(typeof(ColorJsonConverter))]
        public Color ForegroundColor
        {
            get => (Foreground as SolidColorBrush)?.Color ?? Colors.Black;
            set => Foreground = new SolidColorBrush(value);
        }

        /// <summary>The colour of Background; setting it gives the line a brush of that colour.</summary>
        [JsonConverter(typeof(ColorJsonConverter))]
        public Color BackgroundColor
        {
            get => (Background as SolidColorBrush)?.Color ?? Colors.Transparent;
            set => Background = new SolidColorBrush(value);
        }

        public string CueID { get => _cueID; set => Set(ref _cueID, value); }
        public string CueListID { get => _cueListID; set => Set(ref _cueListID, value); }
        /// <summary>"CueList", "Cue" or "Pause"; null on a plain text line.</summary>
        public string CueType { get => _cueType; set => Set(ref _cueType, value); }
        public uint Number { get => _number; set => Set(ref _number, value); }
        public Lineoption CueOption { get => _cueOption; set => Set(ref _cueOption, value); }
        public bool CheckIsWait { get => _checkIsWait; set => Set(ref _checkIsWait, value); }

        [JsonIgnore]
        public Visibility RedDotVisible { get => _redDotVisible; set => Set(ref _redDotVisible, value); }
        [JsonIgnore]
        public Brush LineErrorBrush { get => _lineErrorBrush; set => Set(ref _lineErrorBrush, value); }

        /// <summary>
        /// A copy with the same text, formatting and link, watched by no one and without the red
        /// dot.
        /// </summary>
        public LineFormat Clone()
        {
            var copy = (LineFormat)CopyWithoutListeners();
            copy._redDotVisible = Visibility.Hidden;
            return copy;
        }
    }
}
