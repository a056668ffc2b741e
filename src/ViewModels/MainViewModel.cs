/*
 * Manages a script panel in which Lines holds styled text lines, some of them linked to a cuelist,
 * a cue or a pause. SetGo and SetGoBack move ActiveLine through those lines and start each link
 * through CuelistManager. An edit window is filled from Cuelists, Cues, generated pauses and
 * Favorites, and its entries can be dropped into Lines or onto Favorites. Scripts are imported
 * from txt, rtf, docx or JSON, and StyleIndex points into PresetSettings for styling. Change
 * handlers set Dirty on edits, and scene-list events refresh the browser lists and paint a line
 * red when its target disappears.
 */
using Lumos.GUI.Cuelist;
using Lumos.GUI.Facade.Scene;
using Lumos.GUI.Facade.SceneList;
using Lumos.GUI.Themes;
using LumosLIB.Tools;
using TextbookGUI.Views;
using LumosControlsWPF.LumosMessageBox;
using LumosProtobuf;
using Microsoft.Win32;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using org.dmxc.lumos.Kernel.Resource;
using Lumos.GUI.Resource;
using Application = System.Windows.Application;
using DataFormats = System.Windows.DataFormats;
using DocumentFormat.OpenXml.Packaging;
using Color = System.Windows.Media.Color;
using ColorConverter = System.Windows.Media.ColorConverter;
using DocumentFormat.OpenXml.Wordprocessing;
using Hyperlink = System.Windows.Documents.Hyperlink;
using Brush = System.Windows.Media.Brush;
using Brushes = System.Windows.Media.Brushes;
using Paragraph = System.Windows.Documents.Paragraph;
using Run = DocumentFormat.OpenXml.Wordprocessing.Run;
using File = System.IO.File;
using FontFamily = System.Windows.Media.FontFamily;
using System.Diagnostics;
using TextbookGUI.Models;
using LumosLIB.Kernel.Log;



namespace TextbookGUI.ViewModels
{
    /// <summary>
    /// Implements INotifyPropertyChanged so that bindings refresh, and IDisposable so that it can
    /// drop its handlers from the ThemeManager and CuelistManager singletons. While those
    /// singletons hold the handlers, they also keep this instance alive.
    /// </summary>
    public class MainViewModel : INotifyPropertyChanged, IDisposable
    {
        #region Fields & Properties

        // Theme
        private IGUITheme _currentTheme;
        /// <summary>
        /// Only OnThemeChanged sets this. ChangeForegroundForTheme reads its Name to choose between
        /// the dark and the light foreground.
        /// </summary>
        public IGUITheme CurrentTheme
        {
            get => _currentTheme;
            private set
            {
                _currentTheme = value;
                OnPropertyChanged(nameof(CurrentTheme));
            }
        }

        // Textbook
        public ObservableCollection<LineFormat> Lines { get; } = new ObservableCollection<LineFormat>();
        /// <summary>
        /// This is the multi-selection. ApplyPresetMulti styles these lines only when SelectedLine
        /// is null, and SelectedLines_Collectionchanged makes that happen by clearing SelectedLine
        /// once the collection holds any item.
        /// </summary>
        private ObservableCollection<LineFormat> _selectedLines = new ObservableCollection<LineFormat>();
        public ObservableCollection<LineFormat> SelectedLines
        {
            get => _selectedLines;
            set
            {
                if (_selectedLines == value) return;
                _selectedLines = value;
                OnPropertyChanged(nameof(SelectedLines));
            }
        }
        /// <summary>
        /// Acts as the line clipboard. getselectedLinesCopy fills it with clones, and
        /// PasteSelectedLines inserts fresh clones of those clones, so one copy can be pasted many
        /// times and each pasted block can be edited on its own.
        /// </summary>
        public ObservableCollection<LineFormat> LinesCopy { get; } = new ObservableCollection<LineFormat>();

        /// <summary>
        /// StartElement, the Go handlers and the book handlers share this logger to record started
        /// cues and lines that failed.
        /// </summary>
        private static readonly ILumosLog Log = LumosLogger.getInstance("TextbookGuiPlugin");
        private LineFormat _selectedLine;
        /// <summary>
        /// The bound toolbar properties SelectedFontFamily, LineIsBold, LineIsItalic and both
        /// alignment properties read straight from this line, so the setter notifies each of them
        /// as well as itself. It then lights the preset that matches the line's StyleIndex.
        /// </summary>
        public LineFormat SelectedLine
        {
            
            get => _selectedLine;
            set
            {
                if (_selectedLine == value) return;
                _selectedLine = value;

                OnPropertyChanged(nameof(SelectedLine));
                OnPropertyChanged(nameof(SelectedFontFamily));
                OnPropertyChanged(nameof(LineIsBold));
                OnPropertyChanged(nameof(LineIsItalic));
                OnPropertyChanged(nameof(LineAligment));
                OnPropertyChanged(nameof(LineAligmentIndex));
                
                UpdatePresetHighlight();
            }
        }

        /// <summary>
        /// Marks as active every preset whose PresetIndex equals the selected line's StyleIndex.
        /// With no selected line the comparison is against null, so every preset becomes inactive.
        /// A line that carries 99 after a manual format change lights no preset unless some preset
        /// uses index 99.
        /// </summary>
        private void UpdatePresetHighlight()
        {
            foreach (var p in PresetSettings)
            {
                p.IsActive = (p.PresetIndex == SelectedLine?.StyleIndex);
            }
        }

        /// <summary>
        /// The view scrolls when this changes. Because the setter notifies only on a real change,
        /// ScrollToItem passes through null first.
        /// </summary>
        private LineFormat _selectedItemToScroll;
        public LineFormat SelectedItemToScroll
        {
            get => _selectedItemToScroll;
            set
            {
                if (_selectedItemToScroll != value)
                {
                    _selectedItemToScroll = value;
                    OnPropertyChanged(nameof(SelectedItemToScroll));
                }
            }
        }
        /// <summary>
        /// An index outside 0..Count-1 is ignored, so the callers may pass clamped or computed
        /// values without checking them.
        /// </summary>
        public void ScrollToItem(int index)
        {
            if (index >= 0 && index < Lines.Count)
            {
                // Setting null first means a second request for the same line still raises a
                // change and scrolls again after the user has moved the view by hand.
                SelectedItemToScroll = null;
                SelectedItemToScroll = Lines[index];
            }
        }
        /// <summary>
        /// Acts only when value is true, which is the press. It moves back by one visible span:
        /// first 20 and last 35 give a span of 15 and a target of 5. With first 10 the target would
        /// be -5, so it is clamped to 0.
        /// </summary>
        public void IAPageUpPressed(bool value)
        {
            if (value)
            {
                int span = LastVisibleLineIndex - FirstVisibleLineIndex;
                int target = Math.Max(FirstVisibleLineIndex - span, 0);
                if (target <= Lines.Count)
                {
                    ScrollToItem(target);
                }
            }
        }
        /// <summary>
        /// Moves forward by one visible span and clamps at the last line. Example: first 20, last
        /// 35 and 40 lines give 35 + 15 = 50, which is clamped to 39. With an empty script the
        /// target is -1, and ScrollToItem ignores it.
        /// </summary>
        public void IAPageDownPressed(bool value)
        {
            if (value)
            {
                int span = LastVisibleLineIndex - FirstVisibleLineIndex;
                int target = Math.Min(LastVisibleLineIndex + span, Lines.Count - 1);
                if (target <= Lines.Count)
                {
                    ScrollToItem(target);
                }
            }
        }
        /// <summary>
        /// Works like the reset command: all red dots are hidden and ActiveLine returns to 0, so
        /// the next Go starts from the top again.
        /// </summary>
        public void IAStopPressed(bool value)
        {
            if (value)
            {
                ResetTextbook();
            }
        }
        /// <summary>
        /// Index of the line that shows the red dot. It starts at 0, as after ResetTextbook, so the
        /// first Go fires the first line.
        /// AktualisiereRedDot compares it with LineNumber, so line numbers must be current.
        /// </summary>
        public int ActiveLine = 0;

        /// <summary>
        /// The view reports these bounds. TargetLineIndex is computed from both of them, so each
        /// setter notifies it as well.
        /// </summary>
        private int _firstVisibleLineIndex;
        public int FirstVisibleLineIndex
        {
            get { return _firstVisibleLineIndex; }
            set
            {
                if (_firstVisibleLineIndex != value)
                {
                    _firstVisibleLineIndex = value;
                    OnPropertyChanged(nameof(FirstVisibleLineIndex));
                    OnPropertyChanged(nameof(TargetLineIndex));
                }
            }
        }

        private int _lastVisibleLineIndex;
        public int LastVisibleLineIndex
        {
            get { return _lastVisibleLineIndex; }
            set
            {
                if (_lastVisibleLineIndex != value)
                {
                    _lastVisibleLineIndex = value;
                    OnPropertyChanged(nameof(LastVisibleLineIndex));
                    OnPropertyChanged(nameof(TargetLineIndex));
                }
            }
        }

        /// <summary>
        /// How many lines below the active line SetGo and SetGoBack aim the scroll. Example: first
        /// visible 10, last visible 30, OffsetOption 5 gives 20 - 5 = 15. It is 0 for an empty or
        /// inverted view, when the script has fewer lines than the view spans, and when
        /// OffsetOption exceeds the visible count.
        /// </summary>
        public int TargetLineIndex
        {
            get
            {
                int visibleCount = LastVisibleLineIndex - FirstVisibleLineIndex;
                if (visibleCount <= 0) return 0;
                if (Lines.Count >= visibleCount)
                    return Math.Max(visibleCount - OffsetOption, 0);
                return 0;
            }
        }



        // Cue and Favorites
        public ObservableCollection<CuesFormat> Cuelists { get; } = new ObservableCollection<CuesFormat>();
        /// <summary>
        /// Holds the cues of SelectedCuelist as GetCues builds them. Each has Number 0 and starts
        /// with Go_GoTo.
        /// </summary>
        public ObservableCollection<CuesFormat> Cues { get; } = new ObservableCollection<CuesFormat>();
        /// <summary>
        /// These favourites belong to the project. RunTestmode checks them, and the filter set in
        /// the constructor shows only the entries whose Name or DisplayName matches
        /// FilterTextFavorites.
        /// </summary>
        public ObservableCollection<CuesFormat> Favorites { get; } = new ObservableCollection<CuesFormat>();
        /// <summary>
        /// Holds the entries the edit window is browsing now. ApplyEditWindowOption and the
        /// SelectedCuelist setter clear it and fill it again from Cues, Cuelists or generated
        /// pauses.
        /// </summary>
        public ObservableCollection<CuesFormat> Showlist { get; } = new ObservableCollection<CuesFormat>();
        /// <summary>
        /// CanInsertLine returns this value, so when it is false, drops on the script are refused.
        /// Dirty is set only on a real change, but the property is notified on every set.
        /// </summary>
        private bool _isEditOption =  true;
        public bool IsEditOption
        {
            get => _isEditOption;
            set
            {
                if (_isEditOption != value) Dirty = true;
                _isEditOption = value;
                OnPropertyChanged(nameof(IsEditOption));
            }
        }
        /// <summary>
        /// Picking a cuelist rebuilds the browser with its cues. GetCues is started here without
        /// being awaited, so Showlist receives whatever Cues holds when that call returns.
        /// </summary>
        private CuesFormat _selectedCuelist;
        public CuesFormat SelectedCuelist
        {
            get => _selectedCuelist;
            set
            {
                _selectedCuelist = value;
                OnPropertyChanged(nameof(SelectedCuelist));
                Showlist.Clear();
                GetCues();

                foreach (var cue in Cues)
                    Showlist.Add(cue);
            }
        }

        private string _filterTextCues;
        /// <summary>
        /// Refreshing the default view runs the Showlist filter set in the constructor again, so
        /// the list narrows while the user types.
        /// </summary>
        public string FilterTextCues
        {
            get => _filterTextCues;
            set
            {
                if (_filterTextCues != value)
                {
                    _filterTextCues = value;
                    OnPropertyChanged(nameof(FilterTextCues));
                    CollectionViewSource.GetDefaultView(Showlist).Refresh();
                }
            }
        }
        private string _filterTextFavorites;
        /// <summary>
        /// Works like FilterTextCues, but acts on the Favorites view, which matches either Name or
        /// DisplayName.
        /// </summary>
        public string FilterTextFavorites
        {
            get => _filterTextFavorites;
            set
            {
                if (_filterTextFavorites != value)
                {
                    _filterTextFavorites = value;
                    OnPropertyChanged(nameof(FilterTextFavorites));
                    CollectionViewSource.GetDefaultView(Favorites).Refresh();
                }
            }
        }

        /// <summary>
        /// True when the filter is empty or the text contains it, ignoring case.
        /// </summary>
        private static bool MatchesFilter(string text, string filter)
        {
            // A null text gives -1 and so fails any filter that is not empty. Example: the filter
            // "go" matches "Intro GO" but not a null name, and an empty filter matches everything.
            return string.IsNullOrEmpty(filter) || (text?.IndexOf(filter, StringComparison.OrdinalIgnoreCase) ?? -1) >= 0;
        }

        // Toggle selection for EditWindow
        public enum ToggleOption
        {
            /// <summary>
            /// The order of these members is the order of the edit window's toggle.
            /// ApplyEditWindowOption builds a list for Cuelist, Cues and Pause.
            /// </summary>
            Cuelist,
            Cues,
            Pause,
            Audio,
            Timecode
        }

        private ToggleOption _EditWindowSelectedOption;
        /// <summary>
        /// The setter starts ApplyEditWindowOption without awaiting it, so the browser may still be
        /// filling when the property change is raised. Setting the same value again does nothing.
        /// </summary>
        public ToggleOption EditWindowSelectedOption
        {
            get => _EditWindowSelectedOption;
            set
            {
                if (_EditWindowSelectedOption == value) return;
                _EditWindowSelectedOption = value;
                
                ApplyEditWindowOption(value);

                OnPropertyChanged(nameof(EditWindowSelectedOption));
            }
        }
        /// <summary>
        /// Rebuilds Showlist for the chosen browser mode. The event handlers for scenes also call
        /// it to redraw the current mode after the cuelists change.
        /// </summary>
        public async Task ApplyEditWindowOption(ToggleOption value)
        {

            Showlist.Clear();
            // Setting the text refreshes the filtered view only if the text was not already empty.
            // Either way, the fresh list starts unfiltered.
            FilterTextCues = "";
            // An option that has no case below leaves Showlist empty after the clear above.
            switch (value)
            {
                case ToggleOption.Cues:
                    await GetCues();
                    foreach (var cue in Cues)
                        Showlist.Add(cue);
                    break;

                case ToggleOption.Cuelist:
                    foreach (var cuelist in Cuelists) Showlist.Add(cuelist);
                    break;

                case ToggleOption.Pause:
                    // Makes 19 short pauses from 100 to 1900 ms in steps of 100. Number holds
                    // milliseconds, and StartElement waits that long. Example: 1500 ms gives the
                    // name "Pause 1.5s", with the decimal separator of the current culture.
                    for (uint ms = 100; ms <= 1900; ms += 100)
                    {
                        double seconds = ms / 1000.0;
                        Showlist.Add(new CuesFormat
                        {
                            Name = $"Pause {seconds}s",
                            CueType = "Pause",
                            CueListID = "Pause",
                            Number = ms
                        });
                    }

                    // Makes 19 whole-second pauses from 2 s to 20 s, with Number 2000 to 20000,
                    // for 38 pause entries in all.
                    for (uint s = 2; s <= 20; s++)
                    {
                        Showlist.Add(new CuesFormat
                        {
                            Name = $"Pause {s}s",
                            CueType = "Pause",
                            CueListID = "Pause",
                            Number = (uint)(1000 * s)
                        });
                    }
                    break;
            }
        }
        
        /// <summary>
        /// Both RemoveFavoriteCommand and DeleteFavoriteCommand run this. A list parameter from a
        /// multi-selection asks once for all its items, and a single CuesFormat is asked about on
        /// its own. Any other parameter does nothing. Dirty is set only when the user answers yes.
        /// </summary>
        private void RemoveFavorite(object parameter)
        {
            
            if (parameter is IList items)
            {
                // The items are copied first because the list passed in may be the view's live
                // selection, which shrinks as favourites are removed. Cast throws if an item is
                // not a CuesFormat.
                List<CuesFormat> selected = items.Cast<CuesFormat>().ToList();
                if (selected.Count == 0) return;

                if (LumosMessageBox.ShowYesOrNoDialog($"Delete {selected.Count} favorite(s)?", "Textbook", "Question") == true)
                {
                    foreach (var fav in selected)
                    {
                        Favorites.Remove(fav);
                    }
                    Dirty = true;
                }
            }
            else if (parameter is CuesFormat favorite)
            {
                if (LumosMessageBox.ShowYesOrNoDialog("Delete favorite?", "Textbook", "Question") == true)
                {
                    Favorites.Remove(favorite);
                    Dirty = true;
                }
            }
        }
        /// <summary>
        /// Only switches the entry into edit mode. Nothing is marked dirty until EndEditFavorite
        /// runs.
        /// </summary>
        private void RenameFavorite(object parameter)
        {
            if (parameter is not CuesFormat favorite) return;
            favorite.isFavEdit = true;
        }
        
        /// <summary>
        /// Adds a copy of the browser entry; the entry itself is left as it is, so a later drag of
        /// it still counts as a new favourite in OnInsertFavorite.
        /// </summary>
        private void AddFavorite(object parameter)
        {
            if (parameter is not CuesFormat cue) return;
            Favorites.Add(cue.CopyToFavorite());
            Dirty = true;
        }
        /// <summary>
        /// Does the same as RenameFavorite. The two commands share the edit flag on the entry.
        /// </summary>
        private void EditFavorite(object parameter)
        {
            if (parameter is not CuesFormat favorite) return;
            favorite.isFavEdit = true;
        }
        /// <summary>
        /// Leaves edit mode and sets Dirty, because the name may have changed while the entry was
        /// being edited.
        /// </summary>
        private void EndEditFavorite(object parameter)
        {
            if (parameter is not CuesFormat favorite) return;
            favorite.isFavEdit = false;
            Dirty = true;
        }

        private CuesFormat _selectedFavorite;
        public CuesFormat SelectedFavorite
        {
            get => _selectedFavorite;
            set
            {
                _selectedFavorite = value;
                OnPropertyChanged(nameof(SelectedFavorite));
            }
        }

        /// <summary>
        /// Used in two ways. TargetLineIndex subtracts it from the visible span, and SetGo and
        /// SetGoBack scroll this many lines above an active line that has moved above the view.
        /// </summary>
        private int _offsetOption = 5;
        public int OffsetOption
        {
            get => _offsetOption;
            set
            {
                if (_offsetOption != value)
                {
                    Dirty = true;
                    _offsetOption = value;
                    OnPropertyChanged(nameof(OffsetOption));
                }
            }
        }
        public enum CueBehavior
        {
            /// <summary>
            /// InsertDropLine sets CheckIsWait only for wait. SetGo keeps firing lines while
            /// CheckIsWait is false, so lines dropped with next chain straight into the line after
            /// them.
            /// </summary>
            next,
            wait
        }

        /// <summary>
        /// The default here is wait, but the constructor sets next, and that change sets Dirty.
        /// </summary>
        private CueBehavior _cueBehaviorOption = CueBehavior.wait;
        public CueBehavior cueBehaviorOption
        {
            get => _cueBehaviorOption;
            set
            {
                if (_cueBehaviorOption != value)
                {
                    Dirty = true;
                    _cueBehaviorOption = value;
                    OnPropertyChanged(nameof(cueBehaviorOption));
                }
            }
        }

        /// <summary>
        /// New dropped lines start with this option. InsertDropLine turns GoNext into Go_GoTo for
        /// cuelist entries, and the constructor changes the default to GoNext.
        /// </summary>
        private Models.Lineoption _cueStartBehaviorOption = Models.Lineoption.Go_GoTo;
        public Models.Lineoption cueStartBehaviorOption
        {
            get => _cueStartBehaviorOption;
            set
            {
                if (_cueStartBehaviorOption != value)
                {
                    Dirty = true;
                    _cueStartBehaviorOption = value;
                    OnPropertyChanged(nameof(cueStartBehaviorOption));
                }
            }
        }
        /// <summary>
        /// presetIndex is used directly as a position in PresetSettings, so an index outside the
        /// collection throws ArgumentOutOfRangeException. Only a press, with value true, applies
        /// the preset.
        /// </summary>
        public void IAPresetPressed(int presetIndex, bool value)
        {
            if (value)
            {
                ApplyPresetMulti(PresetSettings[presetIndex]);
            }
        }
        /// <summary>
        /// A single SelectedLine takes priority over SelectedLines. The preset's brushes, font and
        /// flags are copied into each line, and StyleIndex is set so that AktualisiereStyles
        /// carries later edits of that preset over to these lines.
        /// </summary>
        public void ApplyPresetMulti(PresetSettingsFormat preset)
        {
            if (SelectedLine != null)
            {
                if (SelectedLine == null || preset == null) return;

                SelectedLine.Foreground = preset.ForegroundBrush;
                SelectedLine.Background = preset.BackgroundBrush;
                SelectedLine.FontSize = preset.FontSize;
                SelectedLine.Aligment = preset.Aligment;
                SelectedLine.IsBold = preset.IsBold;
                SelectedLine.IsItalic = preset.IsItalic;
                SelectedLine.StyleIndex = preset.PresetIndex;
                SelectedLine.FontFamily = preset.FontFamily;
            }
            else
            {
                if (!SelectedLines.Any() || preset == null) return;
                foreach (var lf in SelectedLines)
                {
                    lf.Foreground = preset.ForegroundBrush;
                    lf.Background = preset.BackgroundBrush;
                    lf.FontSize = preset.FontSize;
                    lf.Aligment = preset.Aligment;
                    lf.IsBold = preset.IsBold;
                    lf.IsItalic = preset.IsItalic;
                    lf.StyleIndex = preset.PresetIndex;
                    lf.FontFamily = preset.FontFamily;
                }
            }
            // The toolbar properties read from SelectedLine, so they must be notified again after
            // their values were replaced behind them.
            OnPropertyChanged(nameof(SelectedFontFamily));
            OnPropertyChanged(nameof(LineIsBold));
            OnPropertyChanged(nameof(LineIsItalic));
            OnPropertyChanged(nameof(LineAligment));
            OnPropertyChanged(nameof(LineAligmentIndex));

            UpdatePresetHighlight();
        }

        /// <summary>
        /// Copies each line's preset onto it again. StyleIndex is used as a position in
        /// PresetSettings, so it holds only while PresetIndex equals the position. Lines at 99 keep
        /// their own formatting. Imports can produce indexes 0 to 7, so those positions must exist.
        /// </summary>
        public void AktualisiereStyles()
        {
            for (int i = 0; i < Lines.Count; i++)
            {
                if (Lines[i].StyleIndex!= 99)
                {
                    Lines[i].FontSize = PresetSettings[Lines[i].StyleIndex].FontSize;
                    Lines[i].Background = PresetSettings[Lines[i].StyleIndex].BackgroundBrush;
                    Lines[i].Foreground = PresetSettings[Lines[i].StyleIndex].ForegroundBrush;
                    Lines[i].IsBold = PresetSettings[Lines[i].StyleIndex].IsBold;
                    Lines[i].IsItalic = PresetSettings[Lines[i].StyleIndex].IsItalic;
                    Lines[i].Aligment = PresetSettings[Lines[i].StyleIndex].Aligment;
                    Lines[i].FontFamily = PresetSettings[Lines[i].StyleIndex].FontFamily;
                }
            }
        }
        /// <summary>
        /// ShowDialog blocks the caller until the properties window closes.
        /// </summary>
        public void SetOptions()
        {
            var propWindow = new PropertiesWindow();
            propWindow.ShowDialog();
        }
        /// <summary>
        /// Turns editor keys into changes of Lines and tells the view where to put the caret
        /// through KeyResult. text and caretIndex come from the editor box, not from line.Text,
        /// which may lag behind the typing. A line that is not in Lines, and any other key, returns
        /// NotHandled.
        /// </summary>
        public KeyResult HandleKey(LineFormat line, Key key, ModifierKeys modifiers, int caretIndex, string text)
        {
            var index = Lines.IndexOf(line);
            if (index < 0)
                return KeyResult.NotHandled();

            if (key == Key.Return)
            {
                if ((modifiers & ModifierKeys.Shift) == ModifierKeys.Shift)
                {
                    // Shift+Enter puts U+2028, the Unicode line separator, into the text, so the
                    // break stays inside one LineFormat and does not create a new line.
                    return KeyResult.InsertText("\u2028", caretIndex);
                }

                // With the caret at the start, an empty line is placed above. For index 0,
                // InsertLineAfter(-1) falls back to position 0. The caret then moves to the new
                // empty line, which now sits at index.
                if (caretIndex == 0)
                {
                    InsertLineAfter(index - 1); // Neue leere Zeile oberhalb
                    return KeyResult.MoveToLine(index, 0);
                }
                else
                {
                    // Splits the text at the caret. "Hello world" with the caret at 5 keeps
                    // "Hello" here and moves " world" to a new line below. The new line takes
                    // preset 1, not this line's style.
                    var textBeforeCaret = text.Substring(0, caretIndex);
                    var textAfterCaret = text.Substring(caretIndex);

                    line.Text = textBeforeCaret; // Nur Text vor Cursor
                    InsertLineAfter(index, textAfterCaret); // Neue Zeile mit restlichem Text

                    AktualisiereLineNumbers();
                    return KeyResult.MoveToLine(index + 1, 0);
                }
            }


            if (key == Key.Back)
            {
                // Backspace at the start of any line but the first merges it into the previous
                // line. Example: "Act" plus " one" gives "Act one" with the caret at 3. The
                // removed line's formatting and links are lost.
                if (index > 0 && caretIndex == 0)
                {
                    var previousLine = Lines[index - 1];
                    var previousLength = previousLine.Text.Length;

                    previousLine.Text += line.Text;
                    Lines.RemoveAt(index);
                    AktualisiereLineNumbers();

                    return KeyResult.MoveToLine(index - 1, previousLength);
                }
            }

            if (key == Key.Delete)
            {
                // Delete at the end of any line but the last pulls the next line's text in and
                // removes that line, together with its links and style.
                if (index < Lines.Count - 1 && caretIndex == text.Length)
                {
                    var nextLine = Lines[index + 1];
                    line.Text += nextLine.Text;
                    Lines.RemoveAt(index + 1);
                    AktualisiereLineNumbers();

                    return KeyResult.MoveToLine(index, caretIndex); // 👈 Keep caret in place
                }
            }


            // Up and Down change lines without a caret index, so KeyResult's default position
            // applies. At the first or last line the key is left to the editor.
            if (key == Key.Up)
            {
                if (index > 0)
                {
                    return KeyResult.MoveToLine(index - 1);
                }
            }

            if (key == Key.Down)
            {
                if (index < Lines.Count - 1)
                {
                    return KeyResult.MoveToLine(index + 1);
                }
            }

            return KeyResult.NotHandled();
        }

        private bool CanInsertLine(object param)
        {
            return IsEditOption;
        }

        /// <summary>
        /// Receives the drop from the edit window. The data may be a single CuesFormat or any
        /// enumerable, and items that are not CuesFormat are skipped. Each entry becomes a new line
        /// styled from preset 0, and the entries are inserted one after another in their original
        /// order, so a drop at 3 with two cues fills 3 and 4.
        /// </summary>
        private void InsertDropLine(object parameter)
        {
            if (parameter is not DropInfo drop) return;

            int insertIndex = drop.InsertIndex;
            // In an empty script, the index reported by the view is ignored and the lines start at
            // 0.
            if (Lines.Count == 0) insertIndex = 0;

            var droppedItems = new List<CuesFormat>();
            if (drop.Data is CuesFormat singleItem)
            {
                droppedItems.Add(singleItem);
            }
            else if (drop.Data is IEnumerable multipleItems)
            {
                foreach (var item in multipleItems)
                {
                    if (item is CuesFormat cueItem) droppedItems.Add(cueItem);
                }
            }

            if (droppedItems.Count == 0) return;

            bool isWait = cueBehaviorOption == CueBehavior.wait;
            foreach (var cue in droppedItems)
            {
                // Shows the display name in brackets only when it exists and differs from the
                // name. "Cue 5" with display name "Storm" gives "Cue 5 (Storm)".
                string lineText = (cue.DisplayName != cue.Name && cue.DisplayName != null)
                    ? cue.Name + " (" + cue.DisplayName + ")"
                    : cue.Name;

                LineFormat newLine;
                // Pause lines keep the entry's own option and get no #GO# marker. Every other line
                // gets the marker and the configured start option.
                if (cue.CueType == "Pause")
                {
                    newLine = new LineFormat
                    {
                        Text = lineText,
                        CueID = cue.CueID,
                        CueListID = cue.CueListID,
                        Number = cue.Number,
                        CueType = cue.CueType,
                        CueOption = cue.CueOption,
                        Aligment = PresetSettings[0].Aligment,
                        BackgroundColor = PresetSettings[0].BackgroundColor,
                        ForegroundColor = PresetSettings[0].ForegroundColor,
                        FontFamily = PresetSettings[0].FontFamily,
                        FontSize = PresetSettings[0].FontSize,
                        IsBold = PresetSettings[0].IsBold,
                        IsItalic = PresetSettings[0].IsItalic,
                        CheckIsWait = isWait,
                        StyleIndex = 0
                    };
                }
                else
                {
                    Models.Lineoption option = cueStartBehaviorOption;
                    // A cuelist line cannot hold GoNext, so it falls back to Go_GoTo.
                    // ToggleCueOption keeps the same rule.
                    if (cue.CueType == "CueList" && cueStartBehaviorOption == Models.Lineoption.GoNext)
                        option = Models.Lineoption.Go_GoTo;

                    newLine = new LineFormat
                    {
                        Text = lineText + " #GO#",
                        CueID = cue.CueID,
                        CueListID = cue.CueListID,
                        Number = cue.Number,
                        CueType = cue.CueType,
                        CueOption = option,
                        Aligment = PresetSettings[0].Aligment,
                        BackgroundColor = PresetSettings[0].BackgroundColor,
                        ForegroundColor = PresetSettings[0].ForegroundColor,
                        FontFamily = PresetSettings[0].FontFamily,
                        FontSize = PresetSettings[0].FontSize,
                        IsBold = PresetSettings[0].IsBold,
                        IsItalic = PresetSettings[0].IsItalic,
                        CheckIsWait = isWait,
                        StyleIndex = 0
                    };
                }

                Lines.Insert(insertIndex, newLine);
                insertIndex++;
            }
            // Line numbers are assigned only once, after all inserts, so AktualisiereRedDot and
            // paste ordering see the final positions.
            AktualisiereLineNumbers();
        }

        /// <summary>
        /// Handles drops onto Favorites. An entry that is already a favourite is moved, and any
        /// other entry is copied in with CopyToFavorite, so the browser's item stays untouched.
        /// </summary>
        private void OnInsertFavorite(object parameter)
        {
            if (parameter is not DropInfo drop || drop.Data is not CuesFormat cue) return;

            int insertIndex = drop.InsertIndex;
            Dirty = true;
            if (cue.ListType == "favorite")
            {
                // A favourite that is not found is simply inserted, so a dragged item is never
                // lost.
                int oldIndex = Favorites.IndexOf(cue);
                if (oldIndex >= 0)
                {
                    Favorites.RemoveAt(oldIndex);
                    // Removing an item first shifts every later item up by one, so the target
                    // shifts too. Moving from 1 to drop index 4 inserts at 3, which lands just
                    // before the item that was at 4 when the drag began.
                    if (oldIndex < insertIndex) insertIndex--;
                }
                Favorites.Insert(insertIndex, cue);
            }
            else
            {
                Favorites.Insert(insertIndex, cue.CopyToFavorite());
            }
        }



        // Textbook (Textblock)

        public async Task RunTestmode(bool showmessage)
        {
            // Checks each link against CuelistManager one await at a time. Lines and favourites
            // whose CueListID is null are skipped, and pause lines, with type Pause, match neither
            // branch. A link that cannot be resolved is painted red. This method never clears a
            // red brush, so a mark stays until another handler resets it.
            List<string> testErrors = [];

            foreach (var testline in Lines)
            {
                if (testline.CueListID != null)
                {
                    if (testline.CueType == "CueList")
                    {
                        var list = await CuelistManager.getInstance().GetSceneListByID(testline.CueListID);
                        if (list == null)
                        {
                            testErrors.Add("Error line " + testline.LineNumber + ", CueList not found.");
                            testline.LineErrorBrush = Brushes.Red;
                        }
                    }
                    else if (testline.CueType == "Cue")
                    {
                        var list = await CuelistManager.getInstance().GetSceneListByID(testline.CueListID);
                        if (list == null)
                        {
                            testErrors.Add("Error line " + testline.LineNumber + ", CueList not found.");
                            testline.LineErrorBrush = Brushes.Red;
                        }
                        else
                        {
                            var cue = await CuelistManager.getInstance().GetSceneByID(testline.CueListID, testline.CueID);
                            if (cue == null)
                            {
                                testErrors.Add("Error line " + testline.LineNumber + ", Cue not found.");
                                testline.LineErrorBrush = Brushes.Red;
                            }
                        }
                    }
                }
            }

            // Favourites have no line number, so the message uses Number instead. That is the
            // cuelist number for cuelist entries and 0 for cues built by GetCues.
            foreach (var testline in Favorites)
            {
                if (testline.CueListID != null)
                {
                    if (testline.CueType == "CueList")
                    {
                        var list = await CuelistManager.getInstance().GetSceneListByID(testline.CueListID);
                        if (list == null)
                        {
                            testErrors.Add("Error Favorite " + testline.Number + ", CueList not found.");
                            testline.LineErrorBrush = Brushes.Red;
                        }
                    }
                    else if (testline.CueType == "Cue")
                    {
                        var list = await CuelistManager.getInstance().GetSceneListByID(testline.CueListID);
                        if (list == null)
                        {
                            testErrors.Add("Error Favorite " + testline.Number + ", CueList not found.");
                            testline.LineErrorBrush = Brushes.Red;
                        }
                        else
                        {
                            var cue = await CuelistManager.getInstance().GetSceneByID(testline.CueListID, testline.CueID);
                            if (cue == null)
                            {
                                testErrors.Add("Error Favorite " + testline.Number + ", Cue not found.");
                                testline.LineErrorBrush = Brushes.Red;
                            }
                        }
                    }
                }
            }
            // LoadFromFormattedJson passes false, so a load only paints the broken lines red and
            // opens no dialog.
            if (showmessage)
            {
                if (testErrors.Count == 0)
                {
                    LumosMessageBox.ShowInformation("No errors found", "Test done");
                }
                else
                {
                    LumosMessageBox.ShowInformation(string.Join(Environment.NewLine, testErrors), "Test done");
                }
            }
        }

        /// <summary>
        /// Starts one entry by its CueType. For a cuelist, Go_GoTo and GoNext call go() and Stop
        /// calls stop(). For a cue, Stop stops the whole parent list, Go_GoTo calls goTo and GoNext
        /// calls goNext with the cue's SceneIndex. A pause waits Number milliseconds. Any other
        /// type does nothing. Errors are logged with ActiveLine even when a preview or double-click
        /// made the call.
        /// </summary>
        private async Task StartElement(CuesFormat Element)
        {
            if (Element.CueType == "CueList")
            {
                var start = await CuelistManager.getInstance().GetSceneListByID(Element.CueListID);
                if (start != null)
                {
                    if(Element.CueOption == Models.Lineoption.Go_GoTo | Element.CueOption == Models.Lineoption.GoNext)
                    {
                        await start.go();
                        Log.Debug("Starting Cuelist: " + start.Name);
                        return;
                    }
                    if (Element.CueOption == Models.Lineoption.Stop)
                    {
                        await start.stop();
                        Log.Debug("Stopping Cuelist: " + start.Name);
                        return;
                    }

                }
                else
                {
                    Log.Error("Failed to execute command in line " + ActiveLine + ".");
                }
            }
            else if (Element.CueType == "Cue")
            {
                var start = await CuelistManager.getInstance().GetSceneListByID(Element.CueListID);
                if (start != null)
                {
                    // For a cue entry, Stop acts on the cuelist that contains it, not on the
                    // single cue.
                    if (Element.CueOption == Models.Lineoption.Stop)
                    {
                        await start.stop();
                        Log.Debug("Stopping Cuelist: " + start.Name);
                        Debug.WriteLine("Stopping Cuelist: " + start.Name);
                        return;
                    }
                    // Only one option can match, so at most one of this block and the GoNext block
                    // below runs. Each looks the cue up again to get its current SceneIndex.
                    if (Element.CueOption == Models.Lineoption.Go_GoTo)
                    {
                        var cue = await CuelistManager.getInstance().GetSceneByID(Element.CueListID, Element.CueID);

                        if (cue != null)
                        {
                            await start.goTo(cue.SceneIndex);
                            Log.Debug("Starting Cue: " + cue.Name);
                            Debug.WriteLine("Starting Cue: " + cue.Name+cue.ID);
                        }
                        else
                        {
                            Log.Error("Failed to execute command in line " + ActiveLine + ".");
                            Debug.WriteLine("Failed to execute command in line " + ActiveLine + ".");
                        }

                    }

                    if (Element.CueOption == Models.Lineoption.GoNext)
                    {
                        var goNextCue = await CuelistManager.getInstance().GetSceneByID(Element.CueListID, Element.CueID);

                        if (goNextCue != null)
                        {
                            await start.goNext(goNextCue.SceneIndex);
                            Log.Debug("Starting Cue: " + goNextCue.Name);
                        }
                        else
                        {
                            Log.Error("Failed to execute command in line " + ActiveLine + ".");
                        }

                    }
                }

                else
                {
                    Log.Error("Failed to execute command in line " + ActiveLine + ".");
                }

            }
            else if (Element.CueType == "Pause")
            {
                // The red dot is shown before waiting, so the line that holds the pause is marked
                // while the chain waits here.
                AktualisiereRedDot();
                await Task.Delay(TimeSpan.FromMilliseconds(Element.Number));
            }
        }

        
        /// <summary>
        /// This field backs BookRunning. It is false after ResetTextbook, and the first Go uses
        /// that to fire the current line instead of moving past it.
        /// </summary>
        private bool _firstGo;
        /// <summary>
        /// SetGo and SetGoBack set this while their chain runs and ignore presses until it is
        /// cleared in their finally blocks.
        /// </summary>
        private bool _goRunning;
        public bool BookRunning
        {
            get => _firstGo;
            set
            { 
                if(_firstGo != value)
                {
                    _firstGo = value;
                    OnPropertyChanged(nameof(BookRunning));
                }
            }
        }
        private void ResetTextbook()
        {
            for (int i = 0; i < Lines.Count; i++)
            {
                Lines[i].RedDotVisible = Visibility.Hidden;
            }
            ActiveLine = 0;
            BookRunning = false;
        }
        public async Task SetGo()
        {
            if (Lines != null && !_goRunning)
            {
                // A second Go or Go back while this chain waits on a pause is ignored, so two
                // chains never move ActiveLine at the same time.
                _goRunning = true;
                try
                {
                    do
                    {
                        // At the last line the loop breaks without firing anything, so further Go
                        // presses only redraw the dot and scroll. With an empty script, Count - 1
                        // is -1 and the loop breaks at once.
                        if (ActiveLine < Lines.Count - 1)
                        {
                            ActiveLine++;
                            // After a reset, the step above is undone, so the first press fires
                            // the line at ActiveLine itself.
                            if(BookRunning == false)
                            {
                                ActiveLine--;
                                BookRunning = true;
                            }
                            if (Lines[ActiveLine].CueListID != null)
                            {
                                // Copies the line into a CuesFormat because StartElement works on
                                // browser entries. Text becomes the name.
                                CuesFormat Element = new CuesFormat();
                            
                            
                                Element.Name = Lines[ActiveLine].Text;
                                Element.CueID = Lines[ActiveLine].CueID;
                                Element.CueListID = Lines[ActiveLine].CueListID;
                                Element.Number = Lines[ActiveLine].Number;
                                Element.CueType = Lines[ActiveLine].CueType;
                                Element.CueOption = Lines[ActiveLine].CueOption;

                                await StartElement(Element);
                            }
                        }
                        else
                        {
                            break;
                        }

                    } while (Lines[ActiveLine].CheckIsWait == false);
                }
                finally
                {
                    // Clearing the flag in finally means an exception from StartElement does not
                    // block Go and Go back for good.
                    _goRunning = false;
                }

                // The dot is drawn only after the chain, so lines passed on the way are not marked
                // unless a pause among them marked its own line.
                AktualisiereRedDot();
                // The active line is above the view, so aim OffsetOption lines above it, or at
                // the first line when fewer are left.
                if (ActiveLine < FirstVisibleLineIndex)
                {
                    if(ActiveLine + OffsetOption <= Lines.Count)
                    {
                        ScrollToItem(Math.Max(ActiveLine - OffsetOption, 0));
                    }
                }
                else
                {
                    if(ActiveLine+TargetLineIndex < Lines.Count)
                    {
                        ScrollToItem(ActiveLine + TargetLineIndex);
                    }
                    else
                    {
                        ScrollToItem(ActiveLine);
                    }
                }
            }
        }
        public async Task SetGoBack()
        {
            // Count must be above 0 because the loop reads Lines[ActiveLine] without a range
            // check.
            if (Lines != null && Lines.Count > 0 && !_goRunning)
            {
                _goRunning = true;
                try
                {
                    do
                    {
                        if (ActiveLine > 0)
                            ActiveLine--;

                        if (Lines[ActiveLine].CueListID != null)
                        {
                            CuesFormat Element = new CuesFormat();

                            Element.Name = Lines[ActiveLine].Text;
                            Element.CueID = Lines[ActiveLine].CueID;
                            Element.CueListID = Lines[ActiveLine].CueListID;
                            Element.Number = Lines[ActiveLine].Number;
                            Element.CueType = Lines[ActiveLine].CueType;
                            Element.CueOption = Lines[ActiveLine].CueOption;

                            await StartElement(Element);
                        }
                    } while (Lines[ActiveLine].CheckIsWait == false && ActiveLine > 0);
                }
                finally
                {
                    _goRunning = false;
                }

                // Scrolls with the same rules as SetGo, so Go and Go back leave the view in the
                // same place relative to the active line.
                AktualisiereRedDot();
                if (ActiveLine < FirstVisibleLineIndex)
                {
                    if (ActiveLine + OffsetOption <= Lines.Count)
                    {
                        ScrollToItem(Math.Max(ActiveLine - OffsetOption, 0));
                    }
                }
                else
                {
                    if (ActiveLine + TargetLineIndex < Lines.Count)
                    {
                        ScrollToItem(ActiveLine + TargetLineIndex);
                    }
                    else
                    {
                        ScrollToItem(ActiveLine);
                    }
                }
            }
        }
        /// <summary>
        /// Starts the browser entry directly. ActiveLine does not change, so the next Go continues
        /// from the same place.
        /// </summary>
        private async Task OnShowlistDoubleClick(CuesFormat cue)
        {
            if (cue == null) return;

            await StartElement(cue);
            Log.Debug("Doppelklick auf: " + cue.Name + " (" + cue.CueType + ")");
        }
        /// <summary>
        /// SetGo is started without awaiting, so the caller returns at once. Presses that arrive
        /// while a chain runs are dropped by _goRunning.
        /// </summary>
        public void IAGoPressed(bool value)
        {
            if (!value) return;
            Log.Info($"DMXControl Output geändert auf {value}");
            if(value) SetGo();
        }

        public void IAGoBackPressed(bool value)
        {
            if (!value) return;
            Log.Info($"DMXControl Output geändert auf {value}");
            if (value) SetGoBack();
        }

        /// <summary>
        /// Collection and property handlers set this on almost every change, including changes to
        /// the options. No member of this class sets it back to false.
        /// </summary>
        private bool _dirty;
        public bool Dirty
        {
            get => _dirty;
            set
            {
                if (_dirty != value)
                {
                    _dirty = value;
                    OnPropertyChanged(nameof(Dirty));
                }
            }
        }

        // Resource GetID
        public string ThemeName;

        /// <summary>
        /// CurrentBookName looks up this ID, so the setter notifies both. RemoveBookById sets it to
        /// null when the loaded book is removed.
        /// </summary>
        private string _loadedTextbookID = "";
        public string loadedTextbookID
        {
            get => _loadedTextbookID;
            set
            {
                if (_loadedTextbookID != value)
                {
                    _loadedTextbookID = value;
                    OnPropertyChanged(nameof(loadedTextbookID));
                    OnPropertyChanged(nameof(CurrentBookName));
                }
            }
        }

        /// <summary>
        /// System.Text.Json writes the public readable properties of each LineFormat.
        /// LoadFromFormattedJson reads this format back.
        /// </summary>
        public string ExportFormattedJson()
        {
            var options = new JsonSerializerOptions { WriteIndented = true };
            return JsonSerializer.Serialize(Lines, options);
        }

        /// <summary>
        /// Replaces the script with lines from JSON written by ExportFormattedJson. A null result
        /// keeps the current lines but still restyles and rewinds. Parse errors are logged and shown,
        /// but not thrown, so the retry dialog in ImportFile never sees them.
        /// </summary>
        public void LoadFromFormattedJson(string json)
        {
            try
            {
                // The JSON literal null deserializes to null, which keeps the current lines.
                var deserialized = JsonSerializer.Deserialize<ObservableCollection<LineFormat>>(json);
                if (deserialized != null)
                {
                    // Clear raises a Reset that carries no old items, so Lines_CollectionChanged
                    // cannot unhook them. The handlers are therefore removed here first.
                    this.deregisterAllLinesEvents();
                    Lines.Clear();
                    foreach (var item in deserialized)
                        Lines.Add(item);
                }
                // Restyling from the presets replaces the formatting stored in the file for every
                // line that has a preset index. The test is started without being awaited and only
                // paints broken links red.
                AktualisiereStyles();
                ResetTextbook();
                RunTestmode(false);
            }
            catch (Exception ex)
            {
                Log.Error($"Failed to load formatted file: " + ex.Message);
                LumosMessageBox.ShowError("Failed to load formatted file:\n" + ex.Message, "Textbook");
            }
        }

        /// <summary>
        /// Runs the import action again as long as the user asks for a retry after an IO or access
        /// error. Any other exception shows a message and ends the loop. Errors that
        /// LoadFromFormattedJson catches itself never reach this loop.
        /// </summary>
        private void ExecuteImport(string file, Action importAction)
        {
            while (true)
            {
                try
                {
                    importAction();
                    break; // success
                }
                catch (IOException)
                {
                    if (!ShowRetryDialog(file)) break;
                }
                catch (UnauthorizedAccessException)
                {
                    if (!ShowRetryDialog(file)) break;
                }
                catch (Exception ex)
                {
                    LumosMessageBox.ShowError("Fehler beim Import:\n" + ex.Message, "Importfehler");
                    break;
                }
            }
        }
        /// <summary>
        /// A dialog closed without an answer returns null, which GetValueOrDefault turns into
        /// false, so the import stops.
        /// </summary>
        private bool ShowRetryDialog(string file)
        {
            return LumosMessageBox.ShowYesOrNoDialog(
                $"The file is currently in use or locked:\n\n{file}\n\nWould you like to try again?", 
                "File locked", 
                "Question").GetValueOrDefault();
        }
        private void ImportFile()
        {
            var dlg = new OpenFileDialog();
            // The modifier is read when the command runs, so holding Shift while choosing Import
            // opens the JSON path.
            if (Keyboard.Modifiers.HasFlag(ModifierKeys.Shift))
            {
                dlg.Filter = "JSON Files (*.json)|*.json|All Files (*.*)|*.*";
                if (dlg.ShowDialog() == true)
                {
                    ExecuteImport(dlg.FileName, () =>
                    {
                        string json = File.ReadAllText(dlg.FileName);
                        LoadFromFormattedJson(json);
                        ResetTextbook();
                    });
                }
                return;
            }

            // The All Files choice lets any extension through, and the default case below handles
            // it.
            dlg.Filter = "All Supported Files (*.txt;*.rtf;*.docx)|*.txt;*.rtf;*.docx|Text Files (*.txt)|*.txt|Rich Text Format (*.rtf)|*.rtf|Word Document (*.docx)|*.docx|All Files (*.*)|*.*";
            if (dlg.ShowDialog() != true) return;

            // The script is cleared only for a supported format; an unsupported file leaves it as
            // it was. A failed import leaves it empty.
            string ext = System.IO.Path.GetExtension(dlg.FileName).ToLower();
            if (ext is ".rtf" or ".txt" or ".docx")
            {
                this.deregisterAllLinesEvents();
                Lines.Clear();
            }

            // The lambda is called again on each retry, and ext was taken from the file name
            // beforehand.
            ExecuteImport(dlg.FileName, () =>
            {
                switch (ext)
                {
                    case ".rtf":
                        ImportRtf(dlg.FileName);
                        break;
                    case ".txt":
                        ImportTxt(dlg.FileName);
                        break;
                    case ".docx":
                        ImportDocx(dlg.FileName);
                        break;
                    // Returning from the lambda skips the renumbering, so the script keeps its
                    // earlier lines and numbers.
                    default:
                        LumosMessageBox.ShowInformation("Unsupported file format.", "Error");
                        return;
                }

                // Imported lines have no line numbers yet. Numbers come first because
                // AktualisiereRedDot compares against them, and restyling then applies the presets
                // that the [Sn] tags chose.
                AktualisiereLineNumbers();
                AktualisiereStyles();
                ResetTextbook();
            });
        }

        /// <summary>
        /// Makes one line per text line, with style 1 unless the line starts with a tag [Sn] where
        /// n is 0 to 7. Example: "[s3]Scene two" gives style 3 and the text "Scene two", while
        /// "[S8]x" keeps its text and style 1. A newline at the end of the file gives a final empty
        /// line.
        /// </summary>
        private void ImportTxt(string file)
        {
            byte[] raw = File.ReadAllBytes(file);
            string decoded = Encoding.UTF8.GetString(raw);

            // If the UTF-8 result contains the replacement character, the raw bytes are decoded
            // again with Windows code page 1252.
            if (decoded.Contains("�"))
                decoded = Encoding.GetEncoding(1252).GetString(raw);

            // Splitting on \n and trimming \r handles both Unix and Windows line ends.
            foreach (var line in decoded.Split('\n'))
            {
                var cleanLine = line.TrimEnd('\r');
                byte style = 1;

                // char.IsDigit also accepts digits outside ASCII, so the range check is what
                // limits the tag to 0 to 7. The S may be upper or lower case.
                if (cleanLine.Length >= 4 && cleanLine[0] == '[' &&
                    char.ToUpperInvariant(cleanLine[1]) == 'S' && cleanLine[3] == ']' &&
                    char.IsDigit(cleanLine[2]) && cleanLine[2] >= '0' && cleanLine[2] <= '7')
                {
                    style = (byte)(cleanLine[2] - '0');
                    cleanLine = cleanLine.Substring(4);
                }

                Lines.Add(new LineFormat { Text = cleanLine, StyleIndex = style });
            }
        }
        /// <summary>
        /// Uses WPF's RTF reader through a RichTextBox document and takes only the paragraphs at
        /// top level, so tables and lists are passed over. Lines without a tag keep style 99 and
        /// their own formatting, which comes from the first character of the paragraph. Calibri 12,
        /// black on transparent fills any value that is not found.
        /// </summary>
        private void ImportRtf(string file)
        {
            var rtf = new RichTextBox();
            using (var stream = new FileStream(file, FileMode.Open, FileAccess.Read))
            {
                // The document is loaded while the stream is open. Afterwards it stays in memory
                // and the file is closed.
                var range = new TextRange(rtf.Document.ContentStart, rtf.Document.ContentEnd);
                range.Load(stream, DataFormats.Rtf);
            }

            foreach (Block block in rtf.Document.Blocks)
            {
                if (block is Paragraph para)
                {
                    string paraText = new TextRange(para.ContentStart, para.ContentEnd).Text ?? "";
                    paraText = paraText.Replace("\r\n", "\n").Replace("\t", "    "); // tab-safe

                    byte style = 99;
                    if (paraText.Length >= 4 && paraText[0] == '[' &&
                        char.ToUpperInvariant(paraText[1]) == 'S' && paraText[3] == ']' &&
                        char.IsDigit(paraText[2]) && paraText[2] >= '0' && paraText[2] <= '7')
                    {
                        style = (byte)(paraText[2] - '0');
                        paraText = paraText.Substring(4);
                    }

                    // Run characteristics per run
                    FontWeight fontWeight = FontWeights.Normal;
                    FontStyle fontStyle = FontStyles.Normal;
                    double fontSize = 12;
                    FontFamily fontFamily = new FontFamily("Calibri");
                    Brush fgBrush = Brushes.Black;
                    Brush bgBrush = Brushes.Transparent;

                    // The first two insertion positions enclose the first character. A range that
                    // short has a single value per property, and the type checks below skip any
                    // value that is not set.
                    var firstRunStart = para.ContentStart.GetNextInsertionPosition(LogicalDirection.Forward);
                    var firstRunEnd = firstRunStart?.GetNextInsertionPosition(LogicalDirection.Forward);

                    if (firstRunStart != null && firstRunEnd != null)
                    {
                        var textRange = new TextRange(firstRunStart, firstRunEnd);
                        // Extract run style
                        var weight = textRange.GetPropertyValue(TextElement.FontWeightProperty);
                        var styleProp = textRange.GetPropertyValue(TextElement.FontStyleProperty);
                        var size = textRange.GetPropertyValue(TextElement.FontSizeProperty);
                        var family = textRange.GetPropertyValue(TextElement.FontFamilyProperty);
                        var fg = textRange.GetPropertyValue(TextElement.ForegroundProperty);
                        var bg = textRange.GetPropertyValue(TextElement.BackgroundProperty);

                        if (weight is FontWeight fw) fontWeight = fw;
                        if (styleProp is FontStyle fs) fontStyle = fs;
                        if (size is double d) fontSize = d;
                        if (family is FontFamily ff) fontFamily = ff;
                        if (fg is Brush fb) fgBrush = fb;
                        if (bg is Brush b) bgBrush = b;
                    }

                    // TextAlignment is stored by its enum name, for example "Center". The
                    // alignment getters lower-case it, and both read Justify as left.
                    var aligment = para.TextAlignment;
                    // A paragraph split by soft line breaks becomes several lines that share one
                    // style.
                    var rawLines = paraText.Split('\n');

                    foreach (var rawLine in rawLines)
                    {
                        var cleanLine = rawLine.TrimEnd('\r');
                        Lines.Add(new LineFormat
                        {
                            Text = cleanLine,
                            StyleIndex = style,
                            IsBold = fontWeight == FontWeights.Bold,
                            IsItalic = fontStyle == FontStyles.Italic,
                            FontSize = fontSize,
                            FontFamily = fontFamily,
                            Foreground = fgBrush,
                            Background = bgBrush,
                            Aligment = aligment.ToString()
                        });
                    }
                }
            }
        }
        /// <summary>
        /// Maps a Word style to a preset and returns its index, or 99 when there is none. A preset
        /// already bound to the name, ignoring case, is reused without asking. Otherwise the
        /// presets that have no binding are offered in StyleMappingDialog, and the chosen one is
        /// bound and filled from the style, falling back to docThemeStyle. Cancelling, choosing
        /// nothing or having no free preset gives 99.
        /// </summary>
        private byte SetStyleByParagraphStyleID(string paragraphStyleId, StyleRunProperties styleRunProps, StyleParagraphProperties paragraphProps, PresetSettingsFormat docThemeStyle)
        {
            byte result;

            if (string.IsNullOrWhiteSpace(paragraphStyleId))
            {
                result = 99;
            }
            else
            {
                // ImportDocx passes the style's display name, not its ID, so the display name is
                // what ParagraphStyleID stores and matches.
                var existing = PresetSettings.FirstOrDefault(x => string.Equals(x.ParagraphStyleID, paragraphStyleId, StringComparison.OrdinalIgnoreCase));
                if (existing != null)
                {
                    result = existing.PresetIndex;
                }
                else
                {
                    var availableStyles = PresetSettings.Where(x => string.IsNullOrWhiteSpace(x.ParagraphStyleID)).ToList();
                    if (!availableStyles.Any())
                    {
                        result = 99;
                    }
                    else
                    {
                        var dialog = new StyleMappingDialog(paragraphStyleId, availableStyles);
                        if (dialog.ShowDialog() == true)
                        {
                            var selected = dialog.SelectedStyle;
                            if (selected != null)
                            {
                                selected.ParagraphStyleID = paragraphStyleId;

                                // Word stores sizes in half-points, so "28" becomes 14 pt.
                                selected.FontSize = styleRunProps?.FontSize != null
                                    ? double.Parse(styleRunProps.FontSize.Val.Value) / 2.0
                                    : docThemeStyle.FontSize;

                                // Only the presence of the element is checked, so a bold or italic
                                // element in the style counts as on whatever its value attribute
                                // holds.
                                selected.IsBold = styleRunProps?.Bold != null ? styleRunProps.Bold != null : docThemeStyle.IsBold;
                                selected.IsItalic = styleRunProps?.Italic != null ? styleRunProps.Italic != null : docThemeStyle.IsItalic;

                                // Color
                                var colorVal = styleRunProps?.Color?.Val?.Value;
                                if (!string.IsNullOrEmpty(colorVal) && colorVal != "auto")
                                {
                                    // Word stores colours as six hex digits without a '#', for
                                    // example "1F3864". ColorConverter reads "#1F3864" as an
                                    // opaque colour. "auto" falls back to the document default.
                                    selected.ForegroundColor = (Color)ColorConverter.ConvertFromString("#" + colorVal);
                                }
                                else
                                {
                                    selected.ForegroundColor = docThemeStyle.ForegroundColor;
                                }
                                // ChangeForegroundForTheme tests ChoosenForegroundColor, so it
                                // must hold the colour that was actually chosen.
                                selected.ChoosenForegroundColor = selected.ForegroundColor;

                                // Justification
                                var justVal = paragraphProps?.Justification?.Val.ToString();
                                // The string form of the justification value is stored. The
                                // alignment getters read anything other than center or right as
                                // left.
                                if (justVal != null)
                                {
                                    selected.Aligment = justVal;
                                }
                                else selected.Aligment = docThemeStyle.Aligment;

                                // FontFamily
                                var fontAscii = styleRunProps?.RunFonts?.Ascii?.Value;
                                // When the style names no Latin font, the preset keeps the family
                                // it already had.
                                if (!string.IsNullOrEmpty(fontAscii))
                                {
                                    try { selected.FontFamily = new FontFamily(fontAscii); }
                                    catch { selected.FontFamily = docThemeStyle.FontFamily; }
                                }

                                result = selected.PresetIndex;
                            }
                            else
                            {
                                result = 99;
                            }
                        }
                        else
                        {
                            result = 99;
                        }
                    }
                }
            }

            return result;
        }
        /// <summary>
        /// Opens the package read-only and builds a baseline style from Calibri 14 black left, then
        /// the theme font and then the document defaults. It can copy that baseline into preset 1.
        /// Each body paragraph becomes one or more lines, with a style from the Word style mapping
        /// or an [Sn] tag and formatting from its first run that has text.
        /// </summary>
        private void ImportDocx(string file)
        {
            byte style = 99;
            // Disposing the document closes the package, so the file is released even when a
            // paragraph throws.
            using (var doc = WordprocessingDocument.Open(file, false))
            {
                var body = doc.MainDocumentPart.Document.Body;
                var styles = doc.MainDocumentPart.StyleDefinitionsPart;
                var theme = doc.MainDocumentPart.ThemePart;



                PresetSettingsFormat docThemeStyle = new PresetSettingsFormat
                {
                    Name = "Default",
                    Aligment = "left",
                    FontSize = 14,
                    IsBold = false,
                    IsItalic = false,
                    ForegroundColor = Colors.Black,
                    BackgroundColor = Colors.Transparent,
                    IsNameEditable = false,
                    FontFamily = new FontFamily("Calibri")
                };
                
                if (theme != null)
                {
                    // The major font is the theme's heading typeface. When the theme gives none,
                    // Calibri is used.
                    var fontScheme = theme.Theme.ThemeElements.FontScheme;
                    var latinFont = fontScheme?.MajorFont?.LatinFont?.Typeface?.Value ?? "Calibri";
                    docThemeStyle.FontFamily = new FontFamily(latinFont);
                    // FontFamily.ToString returns its Source, so the font is compared by name. It
                    // is added to AvailableFonts so the font picker can show the document's font.
                    if (!AvailableFonts.Any(f => f.Source.Equals(docThemeStyle.FontFamily.ToString(), StringComparison.OrdinalIgnoreCase)))
                    {
                        try { AvailableFonts.Add(new FontFamily(docThemeStyle.FontFamily.ToString())); } catch { }
                    }
                }
                
                var docDefaults = styles?.Styles?.DocDefaults;
                if (docDefaults != null)
                {
                    // Sizes are in half-points here as well, and a missing size falls back to 14.
                    docThemeStyle.FontSize = docDefaults.RunPropertiesDefault?.RunPropertiesBaseStyle?.FontSize != null
                        ? double.Parse(docDefaults.RunPropertiesDefault.RunPropertiesBaseStyle.FontSize.Val.Value) / 2.0 : 14;
                    // A bold or italic element in the document defaults turns the baseline bold or
                    // italic whatever its value.
                    docThemeStyle.IsBold = docDefaults.RunPropertiesDefault?.RunPropertiesBaseStyle?.Bold != null;
                    docThemeStyle.IsItalic = docDefaults.RunPropertiesDefault?.RunPropertiesBaseStyle?.Italic != null;
                    docThemeStyle.ForegroundColor = docDefaults.RunPropertiesDefault?.RunPropertiesBaseStyle?.Color != null
                        ? (Color)ColorConverter.ConvertFromString("#" + docDefaults.RunPropertiesDefault.RunPropertiesBaseStyle.Color.Val.Value)
                        : Colors.Black;
                    docThemeStyle.Aligment = docDefaults.ParagraphPropertiesDefault?.ParagraphPropertiesBaseStyle?.Justification != null
                        ? docDefaults.ParagraphPropertiesDefault.ParagraphPropertiesBaseStyle.Justification.Val.ToString() : "left";
                }

                // Preset 1 is the style that InsertLineAfter and DeleteSelectedLines give to new
                // lines, so answering yes makes typed lines match the document. The preset's
                // background is not copied.
                if (LumosMessageBox.ShowYesOrNoDialog("Use Document Default Style as Default Textbook Style)", "Style Mapping", "Question") == true)
                {
                    PresetSettings[1].FontSize = docThemeStyle.FontSize;
                    PresetSettings[1].IsBold = docThemeStyle.IsBold;
                    PresetSettings[1].IsItalic = docThemeStyle.IsItalic;
                    PresetSettings[1].ForegroundColor = docThemeStyle.ForegroundColor;
                    PresetSettings[1].ChoosenForegroundColor = docThemeStyle.ForegroundColor;
                    PresetSettings[1].Aligment = docThemeStyle.Aligment;
                    PresetSettings[1].FontFamily = docThemeStyle.FontFamily;
                }
                // Elements returns only direct children of the body, so paragraphs inside tables
                // are not imported.
                foreach (var para in body.Elements<DocumentFormat.OpenXml.Wordprocessing.Paragraph>())
                {
                    // The style is reset for every paragraph, so a mapping never carries over to
                    // the next one.
                    style = 99;

                    var paragraphStyleId = para.ParagraphProperties?.ParagraphStyleId?.Val?.Value;
                    if (paragraphStyleId != null)
                    {
                        var wordStyle = styles.Styles.Elements<DocumentFormat.OpenXml.Wordprocessing.Style>()
                            .FirstOrDefault(s => s.StyleId == paragraphStyleId);

                        var styleName = wordStyle?.StyleName?.Val?.Value;
                        var styleRunProps = wordStyle?.StyleRunProperties;
                        var paragraphProps = wordStyle?.StyleParagraphProperties;

                        // May open StyleMappingDialog. Thanks to the binding made there, each new
                        // style name is asked about at most once per import.
                        style = SetStyleByParagraphStyleID(styleName, styleRunProps, paragraphProps, docThemeStyle);

                    }
                    else // Paragraph without ID
                    {
                        style = 99;
                    }
                    // Combine all runs in the paragraph
                    string paraText = "";
                    Run? firstRun = null;
                    // Only Run elements that sit directly in the paragraph are joined, so text
                    // inside a hyperlink element is skipped. The first run with text provides the
                    // formatting.
                    foreach (var run in para.Elements<Run>())
                    {
                        string runText = run.InnerText;
                        if (!string.IsNullOrEmpty(runText))
                        {
                            paraText += runText;
                            if (firstRun == null)
                                firstRun = run;
                        }
                    }
                    if (paraText == null)
                        paraText = "";

                    paraText = paraText.Replace("\r\n", "\n").Replace("\t", "    ");

                    // A tag in the text overrides the style found from the Word style above.
                    if (paraText.Length >= 4 && paraText[0] == '[' &&
                        char.ToUpperInvariant(paraText[1]) == 'S' && paraText[3] == ']' &&
                        char.IsDigit(paraText[2]) && paraText[2] >= '0' && paraText[2] <= '7')
                    {
                        style = (byte)(paraText[2] - '0');
                        paraText = paraText.Substring(4);
                    }

                    // Default values
                    bool isBold = docThemeStyle.IsBold;
                    bool isItalic = docThemeStyle.IsItalic;
                    double fontSize = docThemeStyle.FontSize;
                    FontFamily fontFamily = docThemeStyle.FontFamily;
                    Brush fgBrush = new SolidColorBrush(docThemeStyle.ForegroundColor);
                    Brush bgBrush = new SolidColorBrush(docThemeStyle.BackgroundColor);

                    // Apply formatting if available
                    if (firstRun != null)
                    {
                        var runProps = firstRun.RunProperties;
                        if (runProps != null)
                        {
                            // Run flags can only turn bold or italic on. A baseline that is bold
                            // stays bold for this paragraph.
                            if (runProps.Bold != null) isBold = true;
                            if (runProps.Italic != null) isItalic = true;


                            // TryParse keeps the baseline size when the value does not parse. 24
                            // half-points become 12 pt.
                            if (runProps.FontSize != null && double.TryParse(runProps.FontSize.Val, out double dSize))
                            {
                                fontSize = dSize / 2; // Half-points → pt
                            }


                            if (runProps.RunFonts?.Ascii != null)
                            {
                                try
                                {
                                    fontFamily = new FontFamily(runProps.RunFonts.Ascii);
                                }
                                catch
                                {
                                    // Font not available
                                }
                            }

                            // Colours are handled as in SetStyleByParagraphStyleID. A value that
                            // does not parse keeps the baseline brush.
                            if (runProps.Color != null && runProps.Color.Val != null)
                            {
                                string hex = runProps.Color?.Val?.Value;
                                if (!string.IsNullOrEmpty(hex) && hex != "auto")
                                {
                                    try
                                    {
                                        System.Windows.Media.Color mediaColor =
                                            (System.Windows.Media.Color)ColorConverter.ConvertFromString("#" + hex);
                                        fgBrush = new SolidColorBrush(mediaColor);
                                    }
                                    catch
                                    {
                                        // fallback
                                    }

                                }
                            }

                            // Highlight is the only source of a background. Without it, the
                            // paragraph keeps the transparent baseline.
                            if (runProps.Highlight != null && runProps.Highlight.Val != null)
                            {
                                bgBrush = ConvertHighlightToBrush(runProps.Highlight.Val);
                            }
                        }
                    }

                    // Alignment is looked up on the paragraph itself and then on its style, never
                    // on the first run.
                    string aligment = GetAlignment(para, doc);

                    var paraLines = paraText.Split('\n');


                    // A paragraph without a style whose formatting equals the baseline in every
                    // respect is given preset 1, so it follows later edits of preset 1.
                    // SolidColorBrush.ToString gives the ARGB hex, for example "#FF000000", which
                    // lets two separate brushes compare equal.
                    if (isBold == docThemeStyle.IsBold && isItalic == docThemeStyle.IsItalic && fontSize == docThemeStyle.FontSize
                        && fontFamily.ToString() == docThemeStyle.FontFamily.ToString() &&
                        fgBrush.ToString() == new SolidColorBrush(docThemeStyle.ForegroundColor).ToString() &&
                        bgBrush.ToString() == new SolidColorBrush(docThemeStyle.BackgroundColor).ToString() &&
                        aligment == docThemeStyle.Aligment && style == 99)
                    {
                        style = 1;
                    }

                    // All lines of one paragraph share its style and formatting.
                    foreach (var line in paraLines)
                    {
                        var cleanLine = line.TrimEnd('\r');
                        Lines.Add(new LineFormat
                        {
                            Text = cleanLine,
                            StyleIndex = style,
                            IsBold = isBold,
                            IsItalic = isItalic,
                            FontSize = fontSize,
                            FontFamily = fontFamily,
                            Foreground = fgBrush,
                            Background = bgBrush,
                            Aligment = aligment
                        });
                    }
                }
            }
            // Adjusts the preset foregrounds for the current theme and restyles the lines, because
            // the baseline colour may have changed preset 1.
            ChangeForegroundForTheme();
        }
        /// <summary>
        /// Direct paragraph justification comes first, then the justification of the paragraph's
        /// style. "left" is used when neither exists.
        /// </summary>
        private string GetAlignment(DocumentFormat.OpenXml.Wordprocessing.Paragraph para, WordprocessingDocument doc)
        {
            var props = para.ParagraphProperties;
            // Direct alignment in paragraph
            if (props?.Justification?.Val != null)
            {
                return MapAlignment(props.Justification.Val.Value);
            }

            // Alignment via ParagraphStyle
            string styleId = props?.ParagraphStyleId?.Val?.Value;
            if (!string.IsNullOrEmpty(styleId))
            {
                var style = doc.MainDocumentPart.StyleDefinitionsPart?.Styles?
                    .Elements<DocumentFormat.OpenXml.Wordprocessing.Style>()
                    .FirstOrDefault(s => s.StyleId == styleId);

                var justFromStyle = style?.StyleParagraphProperties?.Justification;
                if (justFromStyle?.Val != null)
                {
                    return MapAlignment(justFromStyle.Val.Value);
                }
            }

            return "left"; // Default: no alignment defined
        }
        /// <summary>
        /// Both and Distribute become "justify", which the alignment getters show as left. Any
        /// other value, including Left and Start, becomes "left".
        /// </summary>
        private string MapAlignment(JustificationValues val)
        {
            if (val == JustificationValues.Center)
                return "center";
            else if (val == JustificationValues.Right)
                return "right";
            else if (val == JustificationValues.Both)
                return "justify"; // WPF supports Justify
            else if (val == JustificationValues.Distribute)
                return "justify"; // Use same as Justify
            else
                return "left";
        }
        /// <summary>
        /// Maps Word's highlight names to WPF brushes, using lighter shades for green, blue and
        /// red. Highlights that are not listed, such as DarkBlue, give Transparent.
        /// </summary>
        private Brush ConvertHighlightToBrush(HighlightColorValues highlight)
        {
            if (highlight == HighlightColorValues.Yellow) return System.Windows.Media.Brushes.Yellow;
            else if (highlight == HighlightColorValues.Green) return System.Windows.Media.Brushes.LightGreen;
            else if (highlight == HighlightColorValues.Cyan) return System.Windows.Media.Brushes.Cyan;
            else if (highlight == HighlightColorValues.Magenta) return System.Windows.Media.Brushes.Magenta;
            else if (highlight == HighlightColorValues.Blue) return System.Windows.Media.Brushes.LightBlue;
            else if (highlight == HighlightColorValues.Red) return System.Windows.Media.Brushes.IndianRed;
            else if (highlight == HighlightColorValues.DarkYellow) return System.Windows.Media.Brushes.Goldenrod;
            else if (highlight == HighlightColorValues.DarkGray) return System.Windows.Media.Brushes.Gray;
            else if (highlight == HighlightColorValues.LightGray) return System.Windows.Media.Brushes.LightGray;
            else if (highlight == HighlightColorValues.Black) return System.Windows.Media.Brushes.Black;
            else if (highlight == HighlightColorValues.White) return System.Windows.Media.Brushes.White;

            return Brushes.Transparent;
        }
        /// <summary>
        /// Clones the selection and sorts the clones by LineNumber, so a paste keeps script order
        /// even if the lines were picked out of order. An empty selection leaves the previous
        /// clipboard unchanged.
        /// </summary>
        public void getselectedLinesCopy()
        {
            if (!SelectedLines.Any())
                return;

            var sortedLines = SelectedLines
                .Select(line => line.Clone())
                .OrderBy(l => l.LineNumber);

            LinesCopy.Clear();
            foreach (var lineCopy in sortedLines)
            {
                LinesCopy.Add(lineCopy);
            }
        }

        public void CopySelectedLines()
        {
            getselectedLinesCopy();
        }
        /// <summary>
        /// Copies first so that the removed lines stay on the clipboard. Unlike
        /// DeleteSelectedLines, it asks no question.
        /// </summary>
        public void CutSelectedLines()
        {


            getselectedLinesCopy();
            // Löschen
            var selectedCopy = SelectedLines.ToList();
            // Iterates over a copy of the selection, because the view may remove items from
            // SelectedLines as the lines leave Lines.
            foreach (var line in selectedCopy)
            {
                Lines.Remove(line);
            }
            AktualisiereLineNumbers();
        }


        /// <summary>
        /// Asks before deleting. If the script would be left empty, one blank line in preset 1 is
        /// added so the editor always has a line to type in.
        /// </summary>
        public void DeleteSelectedLines()
        {
            if (LumosMessageBox.ShowYesOrNoDialog("delete Lines?", "Textbook", "Question") == true)
            {
                var selectedCopy = SelectedLines.ToList();
                foreach (var line in selectedCopy)
                {
                    Lines.Remove(line);
                }
                if (Lines == null || Lines.Count == 0)
                {
                    Lines.Insert(0, new LineFormat() { Text = "", StyleIndex=1, Aligment = PresetSettings[1].Aligment, BackgroundColor = PresetSettings[1].BackgroundColor, ForegroundColor = PresetSettings[1].ForegroundColor, FontSize = PresetSettings[1].FontSize, IsBold = PresetSettings[1].IsBold, FontFamily=PresetSettings[1].FontFamily});
                }
                AktualisiereLineNumbers();
            }
        }

        /// <summary>
        /// The copied block goes in where the last selected line stands and pushes it down.
        /// Example: last selected at 4 with three lines copied puts them at 4, 5 and 6, and the
        /// selected line moves to 7. "Last" means last in selection order, not necessarily the
        /// lowest line. With no selected line left in the script, as after a cut, nothing is pasted.
        /// </summary>
        public void PasteSelectedLines()
        {
            var lastSelected = SelectedLines.LastOrDefault(Lines.Contains);
            if (!LinesCopy.Any() || lastSelected == null)
                return;

            // Starting one position before the selected line makes ++lastIndex put the first copy
            // exactly where that line stood.
            int lastIndex = Lines.IndexOf(lastSelected);
            lastIndex--;
            foreach (var selectedLine in LinesCopy)
            {
                Lines.Insert(++lastIndex, selectedLine.Clone());
            }
            AktualisiereLineNumbers();
        }
        /// <summary>
        /// LineNumber is set to the 0-based position. It must run after every insert or remove,
        /// because AktualisiereRedDot, the copy order and the test messages all rely on it.
        /// </summary>
        public void AktualisiereLineNumbers()
        {
            for (int i = 0; i < Lines.Count; i++)
            {
                Lines[i].LineNumber = i;
            }
        }
        /// <summary>
        /// Marks the line whose LineNumber equals ActiveLine and hides the dot on all other lines.
        /// With outdated numbers, the dot lands on the wrong line.
        /// </summary>
        public void AktualisiereRedDot()
        {
            for (int i = 0; i < Lines.Count; i++)
            {
                if(Lines[i].LineNumber == ActiveLine)
                    Lines[i].RedDotVisible = Visibility.Visible;
                else
                    Lines[i].RedDotVisible = Visibility.Hidden;

            }
        }
        /// <summary>
        /// Inserts after index with preset 1 styling. An index out of range, such as -1, inserts at
        /// the top instead: index 2 gives position 3, and index -1 gives position 0. Renumbers the
        /// lines afterwards.
        /// </summary>
        public void InsertLineAfter(int index, string text = "")
        {
            if (index >= 0 && index < Lines.Count)
                Lines.Insert(index + 1, new LineFormat { Text = text, StyleIndex = 1, Aligment = PresetSettings[1].Aligment, BackgroundColor = PresetSettings[1].BackgroundColor, ForegroundColor = PresetSettings[1].ForegroundColor, FontSize = PresetSettings[1].FontSize, IsBold = PresetSettings[1].IsBold, IsItalic = PresetSettings[1].IsItalic, FontFamily = PresetSettings[1].FontFamily });
            else
                Lines.Insert(0, new LineFormat { Text = text, StyleIndex = 1, Aligment = PresetSettings[1].Aligment, BackgroundColor = PresetSettings[1].BackgroundColor, ForegroundColor = PresetSettings[1].ForegroundColor, FontSize = PresetSettings[1].FontSize, IsBold = PresetSettings[1].IsBold, IsItalic = PresetSettings[1].IsItalic, FontFamily = PresetSettings[1].FontFamily });
            AktualisiereLineNumbers();
        }
        /// <summary>
        /// Any font chosen by hand detaches the line from its preset through 99, so
        /// AktualisiereStyles leaves it alone.
        /// </summary>
        private void ApplyFontFromUi(FontFamily font)
        {
            SelectedLine.FontFamily = font;
            SelectedLine.StyleIndex = 99;
            UpdatePresetHighlight();
        }
        public void OnThemeChanged(object? sender, IGUITheme theme)
        {
            CurrentTheme = theme;
            ChangeForegroundForTheme();
        }
        /// <summary>
        /// Presets chosen as black on transparent turn light gray under the Dark theme and black
        /// otherwise, so text stays readable. Presets with other colours are not touched.
        /// ChoosenForegroundColor keeps the chosen colour, so switching back restores it.
        /// AktualisiereStyles then pushes the colours onto the lines.
        /// </summary>
        private void ChangeForegroundForTheme()
        {
            foreach (var preset in PresetSettings)
            {
                if (CurrentTheme.Name == "Dark")
                {
                    if (preset.ChoosenForegroundColor == Colors.Black && preset.BackgroundColor == Colors.Transparent)
                    {
                        preset.ForegroundColor = System.Windows.Media.Colors.LightGray;
                    }
                }
                else
                {
                    if (preset.ChoosenForegroundColor == Colors.Black && preset.BackgroundColor == Colors.Transparent)
                    {
                        preset.ForegroundColor = System.Windows.Media.Colors.Black;
                    }
                }
            }
            AktualisiereStyles();
        }
        /// <summary>
        /// Without a selected line, reading gives null and writing does nothing. Equal fonts are
        /// skipped, so rebinding does not detach the line from its preset.
        /// </summary>
        public FontFamily? SelectedFontFamily
        {
            get => SelectedLine?.FontFamily;
            set
            {
                if (SelectedLine == null) return;
                if (!object.Equals(SelectedLine.FontFamily, value))
                {
                    ApplyFontFromUi(value);
                    OnPropertyChanged(nameof(SelectedFontFamily));
                }
            }
        }
        /// <summary>
        /// Without a selected line, reading gives false. A real change detaches the line from its
        /// preset through 99. LineIsItalic below works the same way.
        /// </summary>
        public bool LineIsBold
        {
            get => SelectedLine?.IsBold ?? false;
            set
            {
                if (SelectedLine == null) return;
                if (SelectedLine.IsBold != value)
                {
                    SelectedLine.IsBold = value;
                    SelectedLine.StyleIndex = 99;
                    UpdatePresetHighlight();
                    OnPropertyChanged(nameof(LineIsBold));
                }
            }
        }
        public bool LineIsItalic
        {
            get => SelectedLine?.IsItalic ?? false;
            set
            {
                if (SelectedLine == null) return;
                if (SelectedLine.IsItalic != value)
                {
                    SelectedLine.IsItalic = value;
                    SelectedLine.StyleIndex = 99;
                    UpdatePresetHighlight();
                    OnPropertyChanged(nameof(LineIsItalic));
                }
            }
        }
        /// <summary>
        /// Uses the WinForms colour dialog and copies its ARGB values into a WPF brush. Cancelling
        /// leaves the line unchanged, and a colour chosen here detaches the line from its preset.
        /// SetFillColor does the same for the background.
        /// </summary>
        private void SetTextColor()
        {
            if (SelectedLine == null) return;

            var colorDialog = new System.Windows.Forms.ColorDialog
            {
                FullOpen = true
            };

            if (colorDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                var c = colorDialog.Color;
                SelectedLine.Foreground = new SolidColorBrush(
                    System.Windows.Media.Color.FromArgb(c.A, c.R, c.G, c.B));
                SelectedLine.StyleIndex = 99;
                UpdatePresetHighlight();
            }
        }
        private void SetFillColor()
        {
            if (SelectedLine == null) return;

            var colorDialog = new System.Windows.Forms.ColorDialog
            {
                FullOpen = true
            };

            if (colorDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                var c = colorDialog.Color;
                SelectedLine.Background = new SolidColorBrush(
                    System.Windows.Media.Color.FromArgb(c.A, c.R, c.G, c.B));
                SelectedLine.StyleIndex = 99;
                UpdatePresetHighlight();
            }
        }
        // SelectedAligment
        public enum AligmentOption
        {
            left,
            center,
            right
        }
        private AligmentOption _lineAligment;
        /// <summary>
        /// Read from SelectedLine.Aligment, ignoring case. "justify" and unknown values read as
        /// left. The setter writes the lower-case enum name and sets the line to 99.
        /// </summary>
        public AligmentOption LineAligment
        {
            get
            {
                if (SelectedLine == null || string.IsNullOrEmpty(SelectedLine.Aligment))
                    return AligmentOption.left;

                string value = SelectedLine.Aligment.ToLower();
                if (value == "center") return AligmentOption.center;
                if (value == "right") return AligmentOption.right;
                return AligmentOption.left;
            }
            set
            {
                if (SelectedLine == null) return;
                if (LineAligment == value) return;

                SelectedLine.Aligment = value.ToString().ToLower();
                SelectedLine.StyleIndex = 99;
                UpdatePresetHighlight();
                OnPropertyChanged(nameof(LineAligment));
            }
        }

        /// <summary>
        /// Offers the same alignment as an index for controls that bind positions: 0 left, 1
        /// center, 2 right, and any other value writes "left". The comparison is case-sensitive, so
        /// "Center" from an RTF import is rewritten as "center" and the line is set to 99.
        /// </summary>
        public int LineAligmentIndex
        {
            get
            {
                if (SelectedLine == null || string.IsNullOrEmpty(SelectedLine.Aligment))
                    return 0;

                switch (SelectedLine.Aligment.ToLower())
                {
                    case "center": return 1;
                    case "right": return 2;
                    default: return 0;
                }
            }
            set
            {
                if (SelectedLine == null) return;

                string newAlignment = value switch
                {
                    1 => "center",
                    2 => "right",
                    _ => "left"
                };
                // Both alignment properties are notified, because they are two views of the same
                // string.
                if (SelectedLine.Aligment == newAlignment) return;
                SelectedLine.Aligment = newAlignment;
                SelectedLine.StyleIndex = 99;
                UpdatePresetHighlight();
                OnPropertyChanged(nameof(LineAligmentIndex));
                OnPropertyChanged(nameof(LineAligment));
            }
        }
        /// <summary>
        /// Adds two points per step and detaches the line from its preset. TextSizeMinus below
        /// takes two points away.
        /// </summary>
        private void TextSizePlus()
        {
            if (SelectedLine != null)
            {
                SelectedLine.FontSize += 2;
                SelectedLine.StyleIndex = 99;
                UpdatePresetHighlight();
            }
        }

        private void TextSizeMinus()
        {
            if (SelectedLine != null)
            {
                SelectedLine.FontSize -= 2;
                SelectedLine.StyleIndex = 99;
                UpdatePresetHighlight();
            }
        }
        /// <summary>
        /// Moves the dot to the clicked line without firing it. BookRunning is set so that the next
        /// Go moves on to the following line instead of firing this one again.
        /// </summary>
        private void LineListDoubleClick(object parameter)
        {
            if (parameter == null)
                return;

            ActiveLine = CommonTools.IndexOf(Lines, parameter);
            BookRunning = true;
            AktualisiereRedDot();
        }

        /// <summary>
        /// Steps a linked line to its next option: Go_GoTo, Stop, GoNext, and round again. A
        /// cuelist line never stores GoNext, and a pause line keeps its option.
        /// </summary>
        private void ToggleCueOption(object parameter)
        {
            if (parameter is not LineFormat line || line.CueType == "Pause") return;

            // The modulo assumes Go_GoTo, Stop and GoNext are the values 0, 1 and 2. Example: a
            // cuelist line at Stop would step to GoNext, and so it gets Go_GoTo.
            var next = (Models.Lineoption)(((int)line.CueOption + 1) % 3);
            if (line.CueType == "CueList" && next == Models.Lineoption.GoNext)
                next = Models.Lineoption.Go_GoTo;
            line.CueOption = next;
        }

        /// <summary>
        /// As an async void command handler, any exception from StartElement is raised on the
        /// dispatcher.
        /// </summary>
        private async void PlayCuePreview(object parameter)
        {
            if (parameter is CuesFormat cue)
            {
                if (cue == null)
                    return;

                await StartElement(cue);
            }
        }

        /// <summary>
        /// Sets Stop on the entry for this call and then leaves it at Go_GoTo, whatever option it
        /// had before. For a cue entry, Stop stops the whole parent cuelist.
        /// </summary>
        private async void StopCuePreview(object parameter)
        {
            if (parameter is CuesFormat cue)
            {
                if (cue == null)
                    return;
                cue.CueOption = Models.Lineoption.Stop;
                await StartElement(cue);
                cue.CueOption = Models.Lineoption.Go_GoTo;
            }
        }

        // Main DataContext Filling
        public ObservableCollection<Textbooks> Booklist { get; } = new ObservableCollection<Textbooks>();
        /// <summary>
        /// Code indexes this by position: preset 0 for dropped cues, preset 1 for new lines, up to
        /// 7 through [Sn] tags, and any StyleIndex in AktualisiereStyles. Presets_CollectionChanged
        /// hooks each added preset so that its edits set Dirty.
        /// </summary>
        public ObservableCollection<PresetSettingsFormat> PresetSettings { get; } = new ObservableCollection<PresetSettingsFormat>();
        
        /// <summary>
        /// Starts with the installed system fonts. ImportDocx adds a document's theme font when it
        /// is not in the list.
        /// </summary>
        public ObservableCollection<FontFamily> AvailableFonts { get; } =
            new ObservableCollection<FontFamily>(System.Windows.Media.Fonts.SystemFontFamilies);

        /// <summary>
        /// Needed before every Clear of Lines, because the Reset from Clear gives
        /// Lines_CollectionChanged no old items to unhook.
        /// </summary>
        public void deregisterAllLinesEvents()
        {
            foreach (var line in Lines)
            {
                line.PropertyChanged -= LinesOrPropertys_Changed;
            }
        }
        /// <summary>
        /// Each list is handled by deregisterSceneListEvents, which unhooks the cue events only
        /// after its async lookups, so some of that work may finish after this method returns.
        /// </summary>
        public void deregisterAllSceneListEvents()
        {
            foreach (var list in CuelistManager.getInstance().SceneLists)
            {
                deregisterSceneListEvents(list);
            }
        }
        /// <summary>
        /// Subscribes to the theme and cuelist singletons and to the local collections, creates the
        /// commands, sets up the list filters and fills Cuelists. The per-list scene events are
        /// attached only through registerAllSceneListEvents or a later Added event.
        /// </summary>
        public MainViewModel()
        {

            // Theme changed
            ThemeManager.getInstance().ThemeChanged += OnThemeChanged;

            // cue change
            CuelistManager.getInstance().SceneListChanged += CuelistChanged;

            //checkBookList count
            Booklist.CollectionChanged += Booklist_CollectionChanged;

            // Setup chnage event handling
            Lines.CollectionChanged += Lines_CollectionChanged;
            // Hooked to the collection this constructor created. A new collection given to the
            // SelectedLines setter does not get this handler.
            SelectedLines.CollectionChanged += SelectedLines_Collectionchanged;
            PresetSettings.CollectionChanged += Presets_CollectionChanged;

            // Clear for Designer
            Booklist.Clear();

            // Commands
            GoCommand = new RelayCommand(_ => SetGo());
            GoBackCommand = new RelayCommand(_ => SetGoBack());
            TextSizePlusCommand = new RelayCommand(_ => TextSizePlus());
            TextSizeMinusCommand = new RelayCommand(_ => TextSizeMinus());
            SetTextColorCommand = new RelayCommand(_ => SetTextColor());
            SetBackgroundColorCommand = new RelayCommand(_ => SetFillColor());
            // Ties drops to IsEditOption through CanInsertLine, so the script refuses drops when
            // editing is switched off.
            InsertLineCommand = new RelayCommand(InsertDropLine, CanInsertLine);
            InsertFavoriteCommand = new RelayCommand(OnInsertFavorite);
            RemoveFavoriteCommand = new RelayCommand(RemoveFavorite);
            RenameFavoriteCommand = new RelayCommand(RenameFavorite);
            AddFavoriteCommand = new RelayCommand(AddFavorite);
            EditFavoriteCommand = new RelayCommand(EditFavorite);
            EndEditFavoriteCommand = new RelayCommand(EndEditFavorite);
            // Shares RemoveFavorite with RemoveFavoriteCommand, so both ask the same question.
            DeleteFavoriteCommand = new RelayCommand(RemoveFavorite);
            DeleteLinesCommand = new RelayCommand(_ => DeleteSelectedLines());
            CopyLinesCommand = new RelayCommand(_ => CopySelectedLines());
            CutLinesCommand = new RelayCommand(_ => CutSelectedLines());
            PasteLinesCommand = new RelayCommand(_ => PasteSelectedLines());
            LineListDoubleClickCommand = new RelayCommand(LineListDoubleClick);
            PlayCuePreviewCommand = new RelayCommand(PlayCuePreview);
            StopCuePreviewCommand = new RelayCommand(StopCuePreview);
            SetOptionsCommand = new RelayCommand(_ => SetOptions());
            ResetBookCommand = new RelayCommand(_ => ResetTextbook());
            ImportCommand = new RelayCommand(_ => ImportFile());
            CloseTextbookPanelCommand = new RelayCommand(_ =>
            {
                RequestClosePanel?.Invoke();
            });
            // A parameter that is not a CuesFormat becomes null, which OnShowlistDoubleClick
            // ignores.
            ShowlistDoubleClickCommand = new RelayCommand(param =>
            OnShowlistDoubleClick(param as CuesFormat));
            ToggleCueOptionCommand = new RelayCommand(ToggleCueOption);
            TestCommand = new RelayCommand(_ => RunTestmode(true));

            // The lists show only the entries that match their filter box.
            CollectionViewSource.GetDefaultView(Showlist).Filter = item => MatchesFilter(((CuesFormat)item).Name, FilterTextCues);
            // Favorites also match on DisplayName, because a renamed favourite can be found under
            // either name.
            CollectionViewSource.GetDefaultView(Favorites).Filter = item =>
                MatchesFilter(((CuesFormat)item).Name, FilterTextFavorites) || MatchesFilter(((CuesFormat)item).DisplayName, FilterTextFavorites);


            // Initial Cue and Favorites Filling (Have to stay here to get start List of SceneLists)
            Cuelists.Clear();
            // GetCuelists contains no await, so it runs to the end here even though it is not
            // awaited.
            GetCuelists();
            Booklist.Clear();
            // These setters differ from the field defaults, so a new instance already has Dirty
            // set.
            cueBehaviorOption = CueBehavior.next;
            cueStartBehaviorOption = Models.Lineoption.GoNext;
            
            // Set Preset
            ApplyPresetCommand = new RelayCommand(p => ApplyPresetMulti((PresetSettingsFormat)p));

        }
        /// <summary>
        /// Removes what the constructor and the change handlers attached, so the singletons no
        /// longer hold this instance. Favorites were never hooked, so they need nothing here.
        /// </summary>
        public void Dispose()
        {
            Lines.CollectionChanged -= Lines_CollectionChanged;
            PresetSettings.CollectionChanged -= Presets_CollectionChanged;
            SelectedLines.CollectionChanged -= SelectedLines_Collectionchanged;

            foreach (var line in Lines)
                line.PropertyChanged -= LinesOrPropertys_Changed;
            foreach (var preset in PresetSettings)
                preset.PropertyChanged -= LinesOrPropertys_Changed;

            ThemeManager.getInstance().ThemeChanged -= OnThemeChanged;
            CuelistManager.getInstance().SceneListChanged -= CuelistChanged;
            Booklist.CollectionChanged -= Booklist_CollectionChanged;

            // The per-cue unhooking inside is async void and may finish after Dispose returns.
            deregisterAllSceneListEvents();
        }
        /// <summary>
        /// Raised by CloseTextbookPanelCommand. Nothing happens when no one has subscribed.
        /// </summary>
        public event Action RequestClosePanel;
        /// <summary>
        /// Every change of Lines, including a Clear, sets Dirty. Added lines are hooked so that
        /// their property changes set Dirty too, and removed lines are unhooked.
        /// </summary>
        private void Lines_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            Dirty = true;
            if (e.NewItems != null)
            {
                foreach (LineFormat newItem in e.NewItems)
                {
                    newItem.PropertyChanged += LinesOrPropertys_Changed;
                }
            }

            if (e.OldItems != null)
            {
                foreach (LineFormat oldItem in e.OldItems)
                {
                    oldItem.PropertyChanged -= LinesOrPropertys_Changed;
                }
            }
        }

        /// <summary>
        /// Once any item is selected, SelectedLine is cleared so that ApplyPresetMulti takes the
        /// multi-line branch and the toolbar stops showing a single line.
        /// </summary>
        private void SelectedLines_Collectionchanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (!SelectedLines.Any())
            {
            }
            else
            {
                SelectedLine = null;
            }
        }

        /// <summary>
        /// Follows the same rule as Lines_CollectionChanged, for presets.
        /// </summary>
        private void Presets_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            Dirty = true;
            if (e.NewItems != null)
            {
                foreach (PresetSettingsFormat newItem in e.NewItems)
                {
                    newItem.PropertyChanged += LinesOrPropertys_Changed;
                }
            }

            if (e.OldItems != null)
            {
                foreach (PresetSettingsFormat oldItem in e.OldItems)
                {
                    oldItem.PropertyChanged -= LinesOrPropertys_Changed;
                }
            }
        }

        /// <summary>
        /// Any PropertyChanged from a line or a preset sets Dirty. That includes properties that
        /// stepping through the show sets, as long as LineFormat raises change events for them.
        /// </summary>
        private void LinesOrPropertys_Changed(object sender, PropertyChangedEventArgs e)
        {
            Dirty = true;
        }


        /// <summary>
        /// Hooks each book's PropertyChanged so that renaming the loaded book refreshes
        /// CurrentBookName.
        /// </summary>
        private void Booklist_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (e.NewItems != null)
            {
                foreach (Textbooks newItem in e.NewItems)
                    newItem.PropertyChanged += Book_PropertyChanged;
            }

            if (e.OldItems != null)
            {
                foreach (Textbooks oldItem in e.OldItems)
                    oldItem.PropertyChanged -= Book_PropertyChanged;
            }

            OnPropertyChanged(nameof(CurrentBookName));
        }

        private void Book_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(Textbooks.BookName))
            {
                OnPropertyChanged(nameof(CurrentBookName));
            }
        }
        /// <summary>
        /// Gives null when no book has the loaded ID, for example after RemoveBookById set the ID
        /// to null.
        /// </summary>
        public string CurrentBookName =>
            Booklist.FirstOrDefault(b => b.BookID == loadedTextbookID)?.BookName;

        /// <summary>
        /// The ID is the key. A new ID adds a book, and a known ID renames the book in place, which
        /// Book_PropertyChanged passes on to CurrentBookName.
        /// </summary>
        public void AddOrUpdateBook(string id, string name)
        {
            var existing = Booklist.FirstOrDefault(b => b.BookID == id);
            if (existing == null)
            {
                Booklist.Add(new Textbooks
                {
                    BookID = id,
                    BookName = name
                });
                Log.Info("Book added: " + name);
            }
            else
            {
                Log.Info("Book Name " + existing.BookName + " changed to: " + name);
                existing.BookName = name;
            }
            Dirty = true;
        }
        /// <summary>
        /// Removing the loaded book first clears the script and disables the UI while keeping the
        /// favourites. The stored resource is then overwritten with empty content, and the entry
        /// leaves Booklist.
        /// </summary>
        public void RemoveBookById(string bookId)
        {
            if (loadedTextbookID == bookId)
            {
                // The favourites belong to the project, not to the book.
                deactivateTextbook(false);
                loadedTextbookID = null;
            }
            // The resource name is built from the book ID, so AddOrUpdateBook and this method must
            // receive the same ID.
            var resource = new LumosResourceMetadata($"TextBook_{bookId}.json",
                LumosProtobuf.Resource.EResourceContentType.Generic);

            var data = new LumosResource(resource.Name, Stream.Null);
            ResourceManager.getInstance()
                .SaveResource(LumosProtobuf.Resource.EResourceType.Textbook, data);
            Log.Info("Book removed: " + bookId);

            // Zusätzlich aus der ObservableCollection entfernen
            var existing = Booklist.FirstOrDefault(b => b.BookID == bookId);
            if (existing != null)
            {
                Booklist.Remove(existing);
            }

            Dirty = true;
        }


        // Cue handling
        public async Task GetCuelists()
        {
            // Builds an entry for each scene list, each with Go_GoTo and an empty CueID, then
            // sorts them by name, ignoring case in the current culture. Clearing and refilling
            // lets bound views see the new order.
            Cuelists.Clear();

            foreach (var list in CuelistManager.getInstance().SceneLists)
            {
                Cuelists.Add(new CuesFormat
                {
                    Name = list.Name,
                    CueListID = list.ID,
                    Number = (uint)list.Number,
                    CueOption = Models.Lineoption.Go_GoTo,
                    CueType = "CueList",
                    CueID = ""
                });
            }
            List<CuesFormat> sorted = Cuelists.OrderBy(c => c.Name, StringComparer.CurrentCultureIgnoreCase).ToList();

            Cuelists.Clear();
            foreach (var cue in sorted)
                Cuelists.Add(cue);
        }

        /// <summary>
        /// Awaits the facade of SelectedCuelist and rebuilds Cues from its scenes. Each cue has
        /// Number 0, which RunTestmode shows for favourites. With no cuelist selected, Cues is just
        /// emptied.
        /// </summary>
        public async Task GetCues()
        {
            
            if (_selectedCuelist != null)
            {
                
                ISceneListFacade cuelist = await CuelistManager.getInstance().GetSceneListByID(_selectedCuelist.CueListID);
                List<ISceneFacade> cues = cuelist.Scenes.ToList();
                Cues.Clear();

                foreach (var scene in cues)
                {
                    Cues.Add(new CuesFormat
                    {
                        Name = scene.Name,
                        CueID = scene.ID,
                        CueListID = _selectedCuelist.CueListID,
                        CueOption = Models.Lineoption.Go_GoTo,
                        Number = 0,
                        CueType = "Cue",
                    });
                }
            }
            else
            {
                Cues.Clear();
            }
        }

        /// <summary>
        /// Both refreshes are queued on the application dispatcher so that the bound collections
        /// change on the UI thread. A list that was added gets its scene events hooked. For a list
        /// that was deleted, its lines and favourites turn red. Other change types only refresh.
        /// </summary>
        private async void CuelistChanged(object? sender, ScenelistChangedEventArgs e)
        {
            Application.Current.Dispatcher.BeginInvoke(new Action(async () => { await GetCuelists(); }));
            Application.Current.Dispatcher.BeginInvoke(new Action(() => { ApplyEditWindowOption(EditWindowSelectedOption); }));


            ISceneListFacade? facade = await CuelistManager.getInstance().GetSceneListByID(e.ID);
            if (e.Type == EChangeType.Added)
            {
                if (facade != null)
                {
                    registerSceneListEvents(facade);
                }
                
            }
            
            else if (e.Type == EChangeType.Deleted)
            {
                foreach (var checkline in Lines)
                {
                    if (checkline.CueListID == e.ID)
                    {
                        checkline.LineErrorBrush = Brushes.Red;
                    }
                }
                foreach (var checkline in Favorites)
                {
                    if (checkline.CueListID == e.ID)
                    {
                        checkline.LineErrorBrush = Brushes.Red;
                    }
                }
                
            }
        }
        /// <summary>
        /// Attaches the scene events of every list that already exists. The constructor does not
        /// call this, so the host has to.
        /// </summary>
        public void registerAllSceneListEvents()
        {
            foreach (var list in CuelistManager.getInstance().SceneLists)
            {
                registerSceneListEvents(list);
            }
        }
        /// <summary>
        /// Every handler is removed before it is added, so calling this again never doubles an
        /// event. The list events are attached only after the await for each cue, so a scene that
        /// changes during that time raises no event here.
        /// </summary>
        private async void registerSceneListEvents(ISceneListFacade list)
        {
            if (list == null) return;

            // Remove events before adding to prevent double Up
            list.SceneAdded -= Scenelist_SceneAdded;
            list.SceneRemoved -= Scenelist_SceneRemoved;
            list.NameChanged -= Scenelist_NameChanged;
            list.SceneReplaced -= Scenelist_SceneReplaced;

            // Scenes is copied to a list because awaits happen inside the loop.
            List<ISceneFacade> cues = list.Scenes.ToList();
            foreach (var scene in cues)
            {
                ISceneFacade? cue = await CuelistManager.getInstance().GetSceneByID(list.ID, scene.ID);
                cue.NameChanged -= Scenelist_SceneNameChanged;
                cue.IndexChanged -= Scenelist_IndexChanged;
                cue.NameChanged += Scenelist_SceneNameChanged;
                cue.IndexChanged += Scenelist_IndexChanged;
            }
            

            // Add events
            list.SceneAdded += Scenelist_SceneAdded;
            list.SceneRemoved += Scenelist_SceneRemoved;
            list.NameChanged += Scenelist_NameChanged;
            list.SceneReplaced += Scenelist_SceneReplaced;
        }

        /// <summary>
        /// A replaced cue moves its lines and favourites to the new cue ID and clears their red
        /// mark, so links survive a replacement. Both browser lists are then rebuilt.
        /// </summary>
        private void Scenelist_SceneReplaced(object? sender, SceneReplacedEventArgs e)
        {
            var facade = sender as ISceneListFacade;
            Debug.WriteLine("Old Cue ID: " + e.OldCueID);
            Debug.WriteLine("New Cue ID: " + e.NewCueID);
            foreach (var line in Lines)
            {
                if (line.CueListID == facade.ID && line.CueID == e.OldCueID)
                {
                    line.CueID = e.NewCueID;
                    line.LineErrorBrush = Brushes.Transparent;
                }
            }
            foreach (var line in Favorites)
            {
                if (line.CueListID == facade.ID && line.CueID == e.OldCueID)
                {
                    line.CueID = e.NewCueID;
                    line.LineErrorBrush = Brushes.Transparent;
                }
            }
            Application.Current.Dispatcher.BeginInvoke(new Action(() => { GetCuelists(); }));
            Application.Current.Dispatcher.BeginInvoke(new Action(() => { ApplyEditWindowOption(EditWindowSelectedOption); }));

        }

        /// <summary>
        /// Refreshes only when the renamed cue belongs to the cuelist being browsed, checked
        /// through its ParentContainerID. Scenelist_IndexChanged works the same way for reordered
        /// cues.
        /// </summary>
        private void Scenelist_SceneNameChanged(object? sender, string newname)
        {
            ISceneFacade facade = sender as ISceneFacade;
            if (SelectedCuelist == null)
                return;
            if (SelectedCuelist.CueListID == facade.ParentContainerID)
            {
                Application.Current.Dispatcher.BeginInvoke(new Action(() => { GetCues(); }));
                Application.Current.Dispatcher.BeginInvoke(new Action(() => { ApplyEditWindowOption(EditWindowSelectedOption); }));
            }
        }
        private void Scenelist_IndexChanged(object? sender, int newindex)
        {
            ISceneFacade facade = sender as ISceneFacade;
            if (SelectedCuelist == null)
                return;
            if (SelectedCuelist.CueListID == facade.ParentContainerID)
            {
                Application.Current.Dispatcher.BeginInvoke(new Action(() => { GetCues(); }));
                Application.Current.Dispatcher.BeginInvoke(new Action(() => { ApplyEditWindowOption(EditWindowSelectedOption); }));
            }
        }


        /// <summary>
        /// Mirrors registerSceneListEvents. The per-cue handlers are removed after each await, so
        /// that part ends after the caller moves on.
        /// </summary>
        private async void deregisterSceneListEvents(ISceneListFacade list)
        {
            list.SceneAdded -= Scenelist_SceneAdded;
            list.SceneRemoved -= Scenelist_SceneRemoved;
            list.NameChanged -= Scenelist_NameChanged;
            list.SceneReplaced -= Scenelist_SceneReplaced;
            List<ISceneFacade> cues = list.Scenes.ToList();
            foreach (var scene in cues)
            {
                ISceneFacade? cue = await CuelistManager.getInstance().GetSceneByID(list.ID, scene.ID);
                cue.NameChanged -= Scenelist_SceneNameChanged;
                cue.IndexChanged -= Scenelist_IndexChanged;
            }
        }

        /// <summary>
        /// Hooks the new cue's events first, so later renames and reorders of it reach this view
        /// model, then refreshes the browser if its list is selected.
        /// </summary>
        private async void Scenelist_SceneAdded(object? sender, SceneEventArgs? e)
        {
            ISceneListFacade facade = sender as ISceneListFacade;
            if (facade != null)
            {
                ISceneFacade? cue = await CuelistManager.getInstance().GetSceneByID(facade.ID, e.CueID);
                cue.NameChanged -= Scenelist_SceneNameChanged;
                cue.IndexChanged -= Scenelist_IndexChanged;
                cue.NameChanged += Scenelist_SceneNameChanged;
                cue.IndexChanged += Scenelist_IndexChanged;
            }
            if (facade != null && SelectedCuelist != null)
            {
                if (SelectedCuelist.CueListID == facade.ID)
                {
                    Application.Current.Dispatcher.BeginInvoke(new Action(() => { GetCues(); }));
                    Application.Current.Dispatcher.BeginInvoke(new Action(() => { ApplyEditWindowOption(EditWindowSelectedOption); }));
                }
            }
        }

        /// <summary>
        /// Only paints red the lines and favourites that point at the removed cue. The browser list
        /// is left as it is.
        /// </summary>
        private void Scenelist_SceneRemoved(object? sender, SceneEventArgs e)
        {
            ISceneListFacade facade = sender as ISceneListFacade;
            foreach (var line in Lines)
            {
                if (line.CueListID == facade.ID && line.CueID == e.CueID)
                {
                    line.LineErrorBrush = Brushes.Red;
                }
            }
            foreach (var line in Favorites)
            {
                if (line.CueListID == facade.ID && line.CueID == e.CueID)
                {
                    line.LineErrorBrush = Brushes.Red;
                }
            }
        }

        /// <summary>
        /// A renamed cuelist changes its sort position, so Cuelists and the current browser mode
        /// are both rebuilt.
        /// </summary>
        private void Scenelist_NameChanged(object? sender, string newname)
        {
            Application.Current.Dispatcher.BeginInvoke(new Action(() => { GetCuelists(); }));
            Application.Current.Dispatcher.BeginInvoke(new Action(() => { ApplyEditWindowOption(EditWindowSelectedOption); }));
        }

        #endregion

        #region Commands

        public ICommand BoldCommand { get; }
        public ICommand ApplyPresetCommand { get; }
        public ICommand GoCommand { get; }
        public ICommand GoBackCommand { get; }
        public ICommand ImportCommand { get; }
        public ICommand TextSizePlusCommand { get; }
        public ICommand TextSizeMinusCommand { get; }
        public ICommand SetTextColorCommand { get; }
        public ICommand SetBackgroundColorCommand { get; }
        public ICommand InsertLineCommand { get; }
        public ICommand InsertFavoriteCommand { get; }
        public ICommand RemoveFavoriteCommand { get; }
        public ICommand RenameFavoriteCommand { get; }
        public ICommand EditFavoriteCommand { get; }
        public ICommand AddFavoriteCommand { get; }
        public ICommand EndEditFavoriteCommand { get; }
        public ICommand DeleteFavoriteCommand { get; }
        public ICommand DeleteLinesCommand { get; }
        public ICommand CopyLinesCommand { get; }
        public ICommand CutLinesCommand { get; }
        public ICommand PasteLinesCommand { get; }
        public ICommand SetOptionsCommand { get; }
        public ICommand ResetBookCommand { get; }
        public ICommand ShowlistDoubleClickCommand { get; }
        public ICommand LineListDoubleClickCommand { get; }
        public ICommand CloseTextbookPanelCommand { get; }
        public ICommand ToggleCueOptionCommand { get; }    
        public ICommand TestCommand { get; }
        public ICommand PlayCuePreviewCommand { get;}
        public ICommand StopCuePreviewCommand { get; }


        /// <summary>
        /// Empties the script, showlist and, unless kept, the project's favourites and disables the
        /// UI. activateTextbook only re-enables the UI; content must be loaded separately.
        /// </summary>
        public void deactivateTextbook(bool clearFavorites = true)
        {
            // Handlers are removed before the Clear, for the same reason as in
            // LoadFromFormattedJson.
            deregisterAllLinesEvents();
            Lines.Clear();
            Showlist.Clear();
            if (clearFavorites) Favorites.Clear();
            IsUiEnabled = false;
        }

        /// <summary>
        /// Only enables the UI again. Lines stay empty until a load fills them.
        /// </summary>
        public void activateTextbook()
        {
            IsUiEnabled = true;
        }

        /// <summary>
        /// The setter notifies on every set, even when the value is unchanged.
        /// </summary>
        private bool _isUiEnabled = true;
        public bool IsUiEnabled
        {
            get => _isUiEnabled;
            set
            {
                _isUiEnabled = value;
                OnPropertyChanged(nameof(IsUiEnabled));
            }
        }
        #endregion

        #region OnPropertyChanged

        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// CallerMemberName fills in the calling member's name when no name is given. Every call in
        /// this class passes nameof, including the calls for dependent properties.
        /// </summary>
        protected void OnPropertyChanged([CallerMemberName] string? name = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        #endregion
    }
}
