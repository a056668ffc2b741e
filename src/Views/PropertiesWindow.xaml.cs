using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using TextbookGUI.ViewModels;

namespace TextbookGUI.Views
{
    public partial class PropertiesWindow : Window
    {
        public PropertiesViewModel ViewModel => DataContext as PropertiesViewModel;

        public PropertiesWindow()
        {
            InitializeComponent();
            var vm = new PropertiesViewModel();
            // The view model closes the window through this event rather than holding a reference
            // to it.
            vm.RequestClose += OnRequestClose;
            DataContext = vm;
        }
        private void OnRequestClose()
        {
            Close();
        }
        private void TreeView_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {

        }

        /// <summary>
        /// Styles are refreshed on every close, whether RequestClose or the user closes the window.
        /// The TextBoxes write back when they lose focus, which Enter and the window's X don't
        /// cause, so the one still focused writes its value first.
        /// </summary>
        private void Window_Closing(object sender, CancelEventArgs e)
        {
            (FocusManager.GetFocusedElement(this) as TextBox)?.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();
            ViewModel.AktualisierStyles();
        }
    }
}
