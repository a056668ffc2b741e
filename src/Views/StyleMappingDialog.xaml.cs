/*
 * Shows a window for choosing a preset format for one paragraph style. The caller reads
 * SelectedStyle once the dialog reports success.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows;
using TextbookGUI.Models;

namespace TextbookGUI.Views;

public partial class StyleMappingDialog : Window
{
    public StyleMappingDialog(string paragraphStyleId, IEnumerable<PresetSettingsFormat> availableStyles)
    {
        InitializeComponent();
        ParagraphStyleId = paragraphStyleId;
        AvailableStyles = new ObservableCollection<PresetSettingsFormat>(availableStyles);
        // Points the window's bindings at its own properties.
        DataContext = this;
    }

    public string ParagraphStyleId { get; }
    public ObservableCollection<PresetSettingsFormat> AvailableStyles { get; }
    public PresetSettingsFormat? SelectedStyle { get; private set; }

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        // With nothing selected, OK does nothing: the window stays open and SelectedStyle stays
        // null.
        if (StyleComboBox.SelectedItem is PresetSettingsFormat style)
        {
            SelectedStyle = style;
            // Setting DialogResult closes the window and makes ShowDialog return true.
            DialogResult = true;
        }
    }
}
