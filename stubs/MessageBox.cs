// Stand-in for the host program's message boxes, shown with WPF's MessageBox.
using System;
using System.Windows;

namespace LumosControlsWPF.LumosMessageBox
{
    public static class LumosMessageBox
    {
        /// <summary>True for Yes, false for No; icon names a MessageBoxImage, such as "Question".</summary>
        public static bool? ShowYesOrNoDialog(string message, string title, string icon)
        {
            Enum.TryParse(icon, out MessageBoxImage image);
            return MessageBox.Show(message, title, MessageBoxButton.YesNo, image) == MessageBoxResult.Yes;
        }

        public static void ShowInformation(string message, string title) =>
            MessageBox.Show(message, title, MessageBoxButton.OK, MessageBoxImage.Information);

        public static void ShowError(string message, string title) =>
            MessageBox.Show(message, title, MessageBoxButton.OK, MessageBoxImage.Error);
    }
}
