using System;
using System.Windows.Input;
using System.Windows.Media;
using TextbookGUI.Models;
using TextbookGUI.Views;

namespace TextbookGUI.ViewModels
{
    /// <summary>
    /// View model of the options dialog. It edits the plug-in's MainViewModel in place: its
    /// presets, scroll offset, cue behaviour, start behaviour and edit mode.
    /// </summary>
    public class PropertiesViewModel
    {
        public PropertiesViewModel()
        {
            OkCommand = new RelayCommand(_ => RequestClose?.Invoke());
            PickForegroundColorCommand = new RelayCommand(p => PickColor(p as PresetSettingsFormat, true));
            PickBackgroundColorCommand = new RelayCommand(p => PickColor(p as PresetSettingsFormat, false));
        }

        public MainViewModel Main => TextbookGuiPlugin.ViewModel;

        public Array CueBehaviors => Enum.GetValues(typeof(MainViewModel.CueBehavior));
        public Array CueStartBehaviors => Enum.GetValues(typeof(Lineoption));
        public string[] Alignments { get; } = { "left", "center", "right" };

        public ICommand OkCommand { get; }
        public ICommand PickForegroundColorCommand { get; }
        public ICommand PickBackgroundColorCommand { get; }

        public event Action RequestClose;

        /// <summary>
        /// Re-applies the presets to the lines bound to them.
        /// </summary>
        public void AktualisierStyles()
        {
            Main.AktualisiereStyles();
        }

        /// <summary>
        /// A picked text colour is also kept as the user's choice, which the theme does not
        /// change.
        /// </summary>
        private void PickColor(PresetSettingsFormat preset, bool foreground)
        {
            if (preset == null) return;
            var picker = new ColorPickerWindow();
            if (picker.ShowDialog() != true || picker.SelectedBrush is not SolidColorBrush brush) return;

            if (foreground)
            {
                preset.ForegroundColor = brush.Color;
                preset.ChoosenForegroundColor = brush.Color;
            }
            else
            {
                preset.BackgroundColor = brush.Color;
            }
        }
    }
}
