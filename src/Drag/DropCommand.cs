using System.Collections;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using TextbookGUI.Models;

namespace TextbookGUI.Drag
{
    /// <summary>
    /// Hands a drop of a cue entry (CuesFormat) or of several favourites (List&lt;object&gt;) on a
    /// ListBox to the command set on it, with a DropInfo. As in MainControl.LineListBox_Drop, the
    /// upper half of a row inserts before it, the lower half after it, and a drop beside every
    /// row appends at the end. The command runs only where it can execute. It runs on PreviewDrop,
    /// before a TextBox in a row can take the drop.
    /// </summary>
    public static class DropCommand
    {
        public static readonly DependencyProperty CommandProperty = DependencyProperty.RegisterAttached(
            "Command", typeof(ICommand), typeof(DropCommand), new PropertyMetadata(null, OnCommandChanged));

        public static ICommand GetCommand(DependencyObject element) => (ICommand)element.GetValue(CommandProperty);

        public static void SetCommand(DependencyObject element, ICommand value) => element.SetValue(CommandProperty, value);

        private static void OnCommandChanged(DependencyObject element, DependencyPropertyChangedEventArgs e)
        {
            if (element is ListBox listBox && e.OldValue == null)
                listBox.PreviewDrop += ListBox_Drop;
        }

        private static void ListBox_Drop(object sender, DragEventArgs e)
        {
            var listBox = (ListBox)sender;
            var command = GetCommand(listBox);
            object data = e.Data.GetData(typeof(CuesFormat)) ?? e.Data.GetData(typeof(List<object>));
            if (command == null || data == null || listBox.ItemsSource is not IList items) return;

            // Indices count in the bound collection, so a filtered list still inserts in place.
            int insertIndex = items.Count;
            var deepestChild = listBox.InputHitTest(e.GetPosition(listBox)) as DependencyObject;
            if (ItemsControl.ContainerFromElement(listBox, deepestChild) is ListBoxItem target)
            {
                insertIndex = items.IndexOf(listBox.ItemContainerGenerator.ItemFromContainer(target));
                if (e.GetPosition(target).Y >= target.ActualHeight / 2)
                    insertIndex++;
            }

            var drop = new DropInfo { InsertIndex = insertIndex, Data = data };
            if (command.CanExecute(drop))
                command.Execute(drop);
        }
    }
}
