using System.Windows.Media;

namespace TextbookGUI.Models
{
    /// <summary>
    /// An entry of the cue browser or the favourites: a cue list, a cue or a pause.
    /// </summary>
    public class CuesFormat : NotifyingObject
    {
        private string _displayName;
        private bool _isFavEdit;
        private Brush _lineErrorBrush = Brushes.Transparent;

        public string Name { get; set; }
        /// <summary>The name shown in the favourites, which the user may change.</summary>
        public string DisplayName { get => _displayName; set => Set(ref _displayName, value); }
        /// <summary>"favorite" for an entry of the favourites.</summary>
        public string ListType { get; set; }
        /// <summary>"CueList", "Cue" or "Pause".</summary>
        public string CueType { get; set; }
        public string CueListID { get; set; }
        public string CueID { get; set; }
        /// <summary>A pause's length in milliseconds.</summary>
        public uint Number { get; set; }
        public Lineoption CueOption { get; set; }
        /// <summary>True while the favourite's name is being edited.</summary>
        public bool isFavEdit { get => _isFavEdit; set => Set(ref _isFavEdit, value); }
        public Brush LineErrorBrush { get => _lineErrorBrush; set => Set(ref _lineErrorBrush, value); }

        /// <summary>
        /// A new favourite with the same link and names. A browser entry has no DisplayName of its
        /// own, so the favourite shows its Name.
        /// </summary>
        public CuesFormat CopyToFavorite()
        {
            return new CuesFormat
            {
                Name = Name,
                DisplayName = DisplayName ?? Name,
                ListType = "favorite",
                CueType = CueType,
                CueListID = CueListID,
                CueID = CueID,
                Number = Number,
                CueOption = CueOption
            };
        }
    }
}
