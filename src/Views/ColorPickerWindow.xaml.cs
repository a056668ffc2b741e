/*
 * Shows a palette of colored Borders as a dialog: clicking one stores its background brush in
 * SelectedBrush, sets DialogResult to true and closes, so a caller reads SelectedBrush once
 * ShowDialog returns true.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace TextbookGUI.Views
{
    public partial class ColorPickerWindow : Window
    {
        public Brush? SelectedBrush { get; private set; }

        public ColorPickerWindow()
        {
            InitializeComponent();
        }

        private void Color_Clicked(object sender, MouseButtonEventArgs e)
        {
            // Only a Border with a Brush background counts as a pick; clicks on anything else
            // leave the dialog open.
            if (sender is Border b && b.Background is Brush c)
            {
                SelectedBrush = c;
                DialogResult = true;
                Close();
            }
        }
    }
}
