/*
 * Code-behind for the main window, which only loads its XAML through InitializeComponent.
 */
using System.Windows;

namespace TextbookGUI.Views
{
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();
        }
    }
}
