/*
 * Code-behind that connects three lists: the lines list (LineListBox), whose items each hold a
 * TextBox; a left list whose cue entries can be dragged out as copies; and a favorites list. The
 * mouse handlers share _dragStartPoint, and on the favorites list also _dragCandidate and
 * _isDragging. A preview press records the start point and can hold back a deselection. A move
 * past the system drag distance starts DoDragDrop. The lines list's DragOver and Drop then show an
 * insertion marker and reorder ViewModel.Lines. Keys pressed in a line's TextBox go to
 * ViewModel.HandleKey, and ApplyUiResult carries out the insert or focus move it returns. Most
 * editing interactions are gated by IsEditOption.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using TextbookGUI.Drag;
using TextbookGUI.Models;
using TextbookGUI.ViewModels;

namespace TextbookGUI.Views
{
    public partial class MainControl : UserControl
    {
        /// <summary>
        /// Set while a drag is over a favorites list; leave and drop clear it.
        /// </summary>
        ListBox? _activeDropTarget;
        /// <summary>
        /// Window-relative point of the last left press in any of the lists. The move handlers
        /// measure from it, so a drag starts only after the system minimum drag distance.
        /// </summary>
        Point _dragStartPoint;
        /// <summary>
        /// This is a cast, not an 'as', so every handler that uses it expects DataContext to be a
        /// MainViewModel.
        /// </summary>
        private MainViewModel ViewModel => (MainViewModel)this.DataContext;
        /// <summary>
        /// Item and time of the previous press on the favorites list, used to detect a slow second
        /// click that switches a favorite into name editing.
        /// </summary>
        private object? _lastClickedItem;
        private DateTime _lastClickTime;
        /// <summary>
        /// True once a favorites drag has started. It is reset on the next press, so the release
        /// after a drag skips the selection collapse.
        /// </summary>
        private bool _isDragging = false;
        private ListBoxItem? _clickedItem;
        /// <summary>
        /// Favorites item under the last press. A move starts a drag only while this is set, and a
        /// release or a finished drag clears it.
        /// </summary>
        private ListBoxItem? _dragCandidate = null;

        public MainControl()
        {
            InitializeComponent();
            // Subscribing on every DataContext change, not once, lets the control follow a view
            // model that is replaced later.
            DataContextChanged += MainControl_DataContextChanged;
        }

        /// <summary>
        /// The script follows the view model's SelectedItemToScroll, which SetGo, SetGoBack and
        /// the page inputs set.
        /// </summary>
        private void MainControl_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Unhooking the old view model stops it from scrolling this list after it has been
            // replaced.
            if (e.OldValue is MainViewModel oldViewModel) oldViewModel.PropertyChanged -= ViewModel_PropertyChanged;
            if (e.NewValue is MainViewModel newViewModel) newViewModel.PropertyChanged += ViewModel_PropertyChanged;
        }

        private void ViewModel_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // The scroll is queued on the dispatcher, so it runs after the code that changed the
            // property has finished; only LineFormat values cause a scroll.
            if (e.PropertyName == nameof(MainViewModel.SelectedItemToScroll) && ViewModel.SelectedItemToScroll is LineFormat line)
                Dispatcher.BeginInvoke(new Action(() => LineListBox.ScrollIntoView(line)));
        }

        private void LineListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Applies only the delta the event reports, rather than rebuilding SelectedLines.
            foreach (var line in e.RemovedItems.OfType<LineFormat>()) ViewModel.SelectedLines.Remove(line);
            foreach (var line in e.AddedItems.OfType<LineFormat>()) ViewModel.SelectedLines.Add(line);
        }

        /// <summary>
        /// The list scrolls by items, so its offset is the first visible line and its viewport the
        /// number of lines shown. The scrolling of a line's own TextBox is not the list's.
        /// </summary>
        private void LineListBox_ScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            // The check on TemplatedParent lets only the ScrollViewer built from LineListBox's own
            // template update the indices.
            if (e.OriginalSource is not ScrollViewer scrollViewer || scrollViewer.TemplatedParent != LineListBox) return;
            ViewModel.FirstVisibleLineIndex = (int)e.VerticalOffset;
            // Example: an offset of 10 and a viewport of 20 give a first index of 10 and a last of
            // 29. The int cast truncates a fractional sum before one is subtracted.
            ViewModel.LastVisibleLineIndex = (int)(e.VerticalOffset + e.ViewportHeight) - 1;
        }

        private void FavoriteName_LostFocus(object sender, RoutedEventArgs e)
        {
            // The favorite being edited is the sender's DataContext, which is passed to the
            // command as its parameter.
            ViewModel.EndEditFavoriteCommand.Execute(((FrameworkElement)sender).DataContext);
        }

        private void LineListBox_DragOver(object sender, DragEventArgs e)
        {
            // Outside edit mode every drag is refused and marked handled here.
            if (!ViewModel.IsEditOption)
            {
                e.Effects = DragDropEffects.None;
                e.Handled = true;
                return;
            }

            var listBox = (ListBox)sender;

            // Erlaubte Typen: LineFormat (einzeln oder Liste), oder CuesFormat
            if (e.Data.GetDataPresent(typeof(LineFormat)) || e.Data.GetDataPresent(typeof(List<LineFormat>)))
            {
                // Line payloads reorder existing lines, hence Move. The Copy payloads below match
                // what the left-list and favorites drags in this file send.
                e.Effects = DragDropEffects.Move;
            }
            else if (e.Data.GetDataPresent(typeof(CuesFormat)))
            {
                e.Effects = DragDropEffects.Copy;
            }
            else if (e.Data.GetDataPresent(typeof(List<object>)))
            {
                e.Effects = DragDropEffects.Copy;
            }
            else
            {
                e.Effects = DragDropEffects.None;
                // Clear the insertion line so no stale marker stays visible while the drop is
                // refused. Other data, such as text dragged inside a line, is left to the line's
                // TextBox.
                DropAdornerManager.Clear(); // ← Linie verschwindet
                return;
            }

            // Insertion-Line bestimmen
            Point pos = e.GetPosition(listBox);
            var deepestChild = listBox.InputHitTest(pos) as DependencyObject;
            // ContainerFromElement climbs from the hit element to the ListBoxItem that holds it.
            // It gives null when the pointer is over no line, such as empty space below the last
            // one.
            var item = ItemsControl.ContainerFromElement(listBox, deepestChild) as ListBoxItem;

            if (item == null)
            {
                DropAdornerManager.Clear(); // ← Linie verschwindet
                
                // Marked handled even without a marker, so the effect chosen above still applies
                // over empty space, where Drop appends.
                e.Handled = true;
                return;
            }

            // true = einfügen VOR dem Item, false = dahinter
            Point itemPos = e.GetPosition(item);
            // The upper half means before. For an item 30 high, Y 12 shows the marker above it and
            // Y 20 shows it below.
            bool insertBefore = itemPos.Y < item.ActualHeight / 2;

            DropAdornerManager.Show(item, insertBefore);
            e.Handled = true;
        }
        private void LineListBox_DragLeave(object sender, DragEventArgs e)
        {
            // Leaving the list removes the marker so it does not linger after the pointer exits.
            DropAdornerManager.Clear();
        }
        private void LineListBox_Drop(object sender, DragEventArgs e)
        {
            if (!ViewModel.IsEditOption)
                return;

            DropAdornerManager.Clear(); // ← Linie verschwindet

            // Cue and favorites payloads pass DragOver but leave Lines unchanged here, and the
            // event is not marked handled.
            if(e.Data.GetDataPresent(typeof(CuesFormat)))
            { 
                return;
            }
            else if (e.Data.GetDataPresent(typeof(List<object>)))
            {
                 return;
            }

            if (sender is not ListBox listBox) return;
            Point pos = e.GetPosition(listBox);
            var deepestChild = listBox.InputHitTest(pos) as DependencyObject;
            // Same hit test as DragOver, so the drop lands where the marker was shown.
            var targetContainer = ItemsControl.ContainerFromElement(listBox, deepestChild) as ListBoxItem;

            // --- Hole alle Objekte ---
            CuesFormat? cue = e.Data.GetData(typeof(CuesFormat)) as CuesFormat;
            LineFormat? targetItem = null;
            bool insertBefore = false;

            if (targetContainer != null)
            {
                targetItem = listBox.ItemContainerGenerator.ItemFromContainer(targetContainer) as LineFormat;
                var mousePos = e.GetPosition(targetContainer);
                insertBefore = mousePos.Y < targetContainer.ActualHeight / 2;
            }

            int insertIndex;
            if (targetItem == null)
            {
                // No line under the pointer means the lines are appended after the last one.
                insertIndex = ViewModel.Lines.Count;
            }
            else
            {
                // This index is taken while the dragged lines are still in Lines; the loops below
                // correct for their removal.
                insertIndex = ViewModel.Lines.IndexOf(targetItem);
                if (!insertBefore)
                    insertIndex++;
            }

            // === Mehrere LineFormats ===
            var droppedLines = e.Data.GetData(typeof(List<LineFormat>)) as List<LineFormat>;
            var singleLine = e.Data.GetData(typeof(LineFormat)) as LineFormat;

            if (droppedLines != null && droppedLines.Count > 0)
            {
                // Sortieren nach aktueller Position in der Liste
                var sorted = droppedLines.OrderBy(i => ViewModel.Lines.IndexOf(i)).ToList();

                // Entfernen der ausgewählten Items
                int adjustedInsertIndex = insertIndex;

                // Example: with Lines A B C D E, dragging B and D to below E gives insertIndex 5.
                // B is at 1, below 5, so the index becomes 4 and B is removed. D is now at 2,
                // below 4, so the index becomes 3. Inserting B at 3 and D at 4 yields A C E B D,
                // keeping the dragged lines in their old order.
                foreach (var item in sorted)
                {
                    // Looked up again on each pass because earlier removals shift later indices;
                    // sorting by position first keeps this count right.
                    int idx = ViewModel.Lines.IndexOf(item);
                    if (idx < adjustedInsertIndex)
                        adjustedInsertIndex--; // Zielindex anpassen

                    ViewModel.Lines.Remove(item);
                }

                // Clamped to the shrunken list before inserting.
                adjustedInsertIndex = Math.Max(0, Math.Min(adjustedInsertIndex, ViewModel.Lines.Count));

                // Nun alle einfügen – sequenziell am gleichen Index
                foreach (var item in sorted)
                {
                    // The post-increment keeps the dropped lines adjacent and in sorted order.
                    ViewModel.Lines.Insert(adjustedInsertIndex++, item);
                }
            }
            else if (singleLine != null)
            {
                // Example: with A B C D, dragging A to below C gives insertIndex 3. A's old index
                // 0 is lower, so it becomes 2, and Move(0, 2) yields B C A D.
                int oldIndex = ViewModel.Lines.IndexOf(singleLine);
                if (oldIndex < insertIndex)
                    insertIndex--;

                insertIndex = Math.Max(0, Math.Min(insertIndex, ViewModel.Lines.Count));
                // A drop right next to the line's own position lands on its old index and changes
                // nothing.
                if (oldIndex != insertIndex)
                    ViewModel.Lines.Move(oldIndex, insertIndex);
            }

            // Renumbering runs after every drop that gets this far, even one that moved nothing.
            ViewModel.AktualisiereLineNumbers();
            // A moved line is not handed on to the TextBox under the pointer.
            e.Handled = droppedLines != null || singleLine != null;
        }
        private void Favorites_DragEnter(object sender, DragEventArgs e)
        {
            _activeDropTarget = sender as ListBox;
        }

        private void Favorites_DragLeave(object sender, DragEventArgs e)
        {
            _activeDropTarget = null;
        }

        private void Favorites_Drop(object sender, DragEventArgs e)
        {
            _activeDropTarget = null;
        }

        private void Favorites_DragOver(object sender, DragEventArgs e)
        {
            // Erlaube Drop nur für CuesFormat
            if (e.Data.GetDataPresent(typeof(CuesFormat)))
            {
                // Only single cues can be copied into favorites; lists of favorites and lines are
                // refused here.
                e.Effects = DragDropEffects.Copy;
            }
            else
            {
                e.Effects = DragDropEffects.None;
            }
            // Marked handled in both cases, so the effect set here is the one reported for this
            // list.
            e.Handled = true;
        }
        private void LeftListBox_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Only records the start point; the left list has no selection handling of its own
            // here.
            _dragStartPoint = e.GetPosition(null);            
        }
        private void FavListBox_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            _dragStartPoint = e.GetPosition(null);
            // A new press ends any earlier drag state.
            _isDragging = false;

            if (sender is not ListBox listBox) return;

            // Finde den Listenelement
            var item = VisualUpwardSearch<ListBoxItem>(e.OriginalSource as DependencyObject);
            // A press outside any item leaves _dragCandidate and the click history unchanged.
            if (item == null) return;

            var data = listBox.ItemContainerGenerator.ItemFromContainer(item);
            var entryFormat = item.DataContext;

            // Textbearbeitung per Zweitklick
            var now = DateTime.Now;
            // Example: two presses on the same favorite 800 ms apart start name editing, while 300
            // ms or 2000 ms apart do not.
            if (_lastClickedItem == entryFormat && (now - _lastClickTime).TotalMilliseconds > 500 && (now - _lastClickTime).TotalMilliseconds < 1500)
            {
                if (entryFormat is CuesFormat cuesFormat)
                {
                    cuesFormat.isFavEdit = true;
                }                
            }
            // DRAG&DROP: Kontext
            var dependencyObject = e.OriginalSource as DependencyObject;

            // Prüfe, ob TextBox angeklickt wurde
            if (listBox.SelectedItems.Contains(data) && FindAncestor<TextBox>(dependencyObject) == null)
            {
                // NICHT deselektieren, also EVENT abfangen!
                e.Handled = true;
            }

            // Für Drag: 
            _dragCandidate = item;
            // The current press becomes the reference for the next one even when it started
            // editing, so a further slow press on the same item qualifies again.
            _lastClickedItem = entryFormat;
            _lastClickTime = now;
        }
        private void FavListBox_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (_isDragging) return; // Weder Multi-Deselektieren noch sonst was, wenn gedraggt wird!
            if (sender is not ListBox listBox) return;

            // Finde den Listenelement
            var releasedItem = VisualUpwardSearch<ListBoxItem>(e.OriginalSource as DependencyObject);
            if (releasedItem == null) return;

            bool ctrl = (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control;
            bool shift = (Keyboard.Modifiers & ModifierKeys.Shift) == ModifierKeys.Shift;

            // Nur auf EINFACH-Klick, nur wenn nicht Ctrl/Shift:
            if (!ctrl && !shift)
            {
                // Completes the deselection the press held back. Releasing without a drag on one
                // of several selected items leaves only that item selected, while Ctrl or Shift
                // keeps the multi-selection.
                if (listBox.SelectedItems.Count > 1 && releasedItem.IsSelected)
                {
                    listBox.SelectedItems.Clear();
                    releasedItem.IsSelected = true;
                }
            }
            // Clearing the candidate stops a later move without a new press from starting a drag.
            _dragCandidate = null;
        }
        static T? VisualUpwardSearch<T>(DependencyObject source)
    where T : DependencyObject
        {
            // Walks up the visual parents until a T is found; a null source or reaching the root
            // yields null.
            while (source != null && !(source is T))
                source = VisualTreeHelper.GetParent(source);

            return source as T;
        }
        /// <summary>
        /// Returns the nearest T at or above child, including child itself.
        /// </summary>
        public static T? FindParent<T>(DependencyObject child) where T : DependencyObject
        {
            while (child != null)
            {
                if (child is T typed) return typed;
                child = VisualTreeHelper.GetParent(child);
            }
            return null;
        }
        private void LeftListBox_PreviewMouseMove(object sender, MouseEventArgs e)
        {
            // TEXTBOX unter der Maus?  
            var depObj = e.OriginalSource as DependencyObject;
            // Movement over a line's TextBox is left to text selection instead of starting a drag.
            if (depObj != null && FindParent<TextBox>(depObj) != null)
            {
                // → KEIN DRAG!
                return;
            }
            if (sender is not ListBox sourceListBox) return;

            if (e.LeftButton == MouseButtonState.Pressed)
            {
                Point currentPosition = e.GetPosition(null);
                // Movement past the system drag distance on either axis starts a drag.
                if (Math.Abs(currentPosition.X - _dragStartPoint.X) > SystemParameters.MinimumHorizontalDragDistance ||
                    Math.Abs(currentPosition.Y - _dragStartPoint.Y) > SystemParameters.MinimumVerticalDragDistance)
                {
                    var sourceList = sender as ListBox;
                    if (sourceList != null)
                    {
                        var dataItem = GetDataFromListBox(sourceList, e.GetPosition(sourceList));
                        // Only cue entries leave this list, and always as copies.
                        if (dataItem is CuesFormat cuesEntry)
                        {
                            DragDrop.DoDragDrop(sourceList, cuesEntry, DragDropEffects.Copy);
                        }
                    }
                }
            }
        }
        private void FavListBox_PreviewMouseMove(object sender, MouseEventArgs e)
        {
            // TextBox-Prüfung
            var depObj = e.OriginalSource as DependencyObject;
            if (FindAncestor<TextBox>(depObj) != null)
                return;

            // A drag needs a press on an item first; without one, movement is ignored.
            if (_dragCandidate == null) return;
            if (e.LeftButton != MouseButtonState.Pressed) return;

            Point mousePos = e.GetPosition(null);
            // Returns only while both axes stay under the drag distance.
            if (Math.Abs(mousePos.X - _dragStartPoint.X) < SystemParameters.MinimumHorizontalDragDistance &&
                Math.Abs(mousePos.Y - _dragStartPoint.Y) < SystemParameters.MinimumVerticalDragDistance)
                return;

            if (sender is not ListBox lb) return;

            // Set before DoDragDrop, which returns only once the drop is over, so the release that
            // follows sees the flag.
            _isDragging = true; // Setze das Flag
            if (lb.SelectedItems.Count > 1)
            {
                // Several selected favorites travel as a List<object>, the type LineListBox's
                // DragOver accepts as Copy; a single favorite travels as the item itself.
                var selectedItems = lb.SelectedItems.Cast<object>().ToList();
                DragDrop.DoDragDrop(lb, selectedItems, DragDropEffects.Copy);
            }
            else if (lb.SelectedItems.Count == 1)
            {
                DragDrop.DoDragDrop(lb, lb.SelectedItem, DragDropEffects.Copy);
            }

            _dragCandidate = null;
        }
        private object? GetDataFromListBox(ListBox source, Point point)
        {
            // Hit-tests at the point, climbs to the enclosing ListBoxItem and maps it back to its
            // data item. It returns null when the point is on no item or the climb reaches a
            // parent that is not a UIElement.
            UIElement? element = source.InputHitTest(point) as UIElement;
            while (element != null)
            {
                if (element is ListBoxItem)
                {
                    // Gib das Datenobjekt für den Listbox-Eintrag zurück
                    return source.ItemContainerGenerator.ItemFromContainer(element);
                }
                element = VisualTreeHelper.GetParent(element) as UIElement;
            }
            return null;
        }
        private void TextBox_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (sender is not TextBox textBox) return;
            if (textBox.DataContext is not LineFormat sourceLine) return;

            // The view model decides from the line, key, modifiers, caret and current text; this
            // method only applies the result.
            var result = ViewModel.HandleKey(sourceLine, e.Key, Keyboard.Modifiers,
                              textBox.CaretIndex, textBox.Text);
            if (!result.Handled) return;

            // Handled keys skip the TextBox's own processing, so the result replaces the key's
            // default action.
            e.Handled = true;

            ApplyUiResult(result, textBox);

        }
        private void ApplyUiResult(KeyResult result, TextBox sourceTextBox)
        {
            // A text insert takes precedence; the focus move is considered only when there is
            // nothing to insert.
            if (!string.IsNullOrEmpty(result.TextToInsert))
            {
                // synchron – wir bleiben in derselben TextBox
                int pos = result.InsertPosition;
                sourceTextBox.Text = sourceTextBox.Text.Insert(pos, result.TextToInsert);
                // Example: text 'abc', position 1 and insert 'XY' give 'aXYbc', with the caret at
                // 3, just after the insert.
                sourceTextBox.CaretIndex = pos + result.TextToInsert.Length;
            }
            else if (result.MoveFocus && result.TargetLineIndex.HasValue)
            {
                // asynchron – nach dem Renderlayout!
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    // Runs at Loaded priority so the list has its containers after the view
                    // model's change. If no container exists for the index, nothing is focused.
                    var container = LineListBox.ItemContainerGenerator.ContainerFromIndex(result.TargetLineIndex.Value) as ListBoxItem;
                    if (container == null) return;

                    var target = FindChild<TextBox>(container);
                    if (target == null) return;

                    target.Focus();
                    // The requested caret is clamped, so 10 on 'abc' becomes 3; with no caret
                    // given, it goes to the end of the text.
                    if (result.CaretIndex.HasValue)
                        target.CaretIndex = Math.Min(result.CaretIndex.Value, target.Text.Length);
                    else
                        target.CaretIndex = target.Text.Length;

                }), DispatcherPriority.Loaded);
            }
        }

        public static T? FindChild<T>(DependencyObject parent) where T : DependencyObject
        {
            // Depth-first search that checks each child before that child's descendants and
            // returns the first T found, or null if none matches.
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
            {
                var child = VisualTreeHelper.GetChild(parent, i);
                if (child is T match) return match;
                var childResult = FindChild<T>(child);
                if (childResult != null) return childResult;
            }
            return null;
        }
        private void TextBox_GotFocus(object sender, RoutedEventArgs e)
        {
            if (sender is TextBox textBox && textBox.DataContext is LineFormat lineFormat)
            {
                // Focusing a line's text makes it the single current line and drops any
                // multi-selection, in both the view model and the list.
                ViewModel.SelectedLine = lineFormat;

                // Wichtig: Multi-Selection löschen
                ViewModel.SelectedLines.Clear();
                LineListBox.UnselectAll();                    // ← ListBox-Selection löschen
            }
        }
        private void LineListBox_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Outside edit mode the list keeps its default press behavior, and no drag start point
            // is recorded.
            if (!ViewModel.IsEditOption)
                return;
            _dragStartPoint = e.GetPosition(null); // für Drag

            var listBox = sender as ListBox;
            DependencyObject? originalSource = e.OriginalSource as DependencyObject;

            // Presses on a TextBox, a CheckBox or any button keep their own behavior and leave the
            // selection alone.
            bool isTextboxOrCheckbox = FindAncestor<TextBox>(originalSource) != null ||
                           FindAncestor<CheckBox>(originalSource) != null ||
                           FindAncestor<ButtonBase>(originalSource) != null;

            if (isTextboxOrCheckbox) return; // KEINE Änderung an der Selection

            var listBoxItem = ItemsControl.ContainerFromElement(listBox, originalSource) as ListBoxItem;
            var data = (listBoxItem != null) ? listBox.ItemContainerGenerator.ItemFromContainer(listBoxItem) : null;
            if (listBoxItem == null || data == null) return;

            // A single press on an already selected line is swallowed, so the ListBox does not
            // shrink a multi-selection before it can be dragged; a double click passes through.
            if (listBox.SelectedItems.Contains(data) && e.ClickCount == 1)
            {
                e.Handled = true;
                return;
            }
        }
        private static T? FindAncestor<T>(DependencyObject current) where T : DependencyObject
        {
            while (current != null)
            {
                if (current is T match)
                    return match;
                current = VisualTreeHelper.GetParent(current);
            }
            return null;
        }
        private void ContextMenu_Opening(object sender, ContextMenuEventArgs e)
        {
            // Outside edit mode, handling the opening event suppresses the context menu.
            if (!ViewModel.IsEditOption)
            {
                e.Handled = true;
            }
        }
        private void LineListBox_PreviewMouseMove(object sender, MouseEventArgs e)
        {
            if (!ViewModel.IsEditOption)
                return;
            // *** ALLERERSTER SCHUTZ GEGEN DRAG BEI TEXTFOCUS ***
            var depObj = e.OriginalSource as DependencyObject;
            if (FindAncestor<TextBox>(depObj) != null)
            {
                // Kein DragDrop anfangen, wenn der Linienfokus in einer TextBox ist!
                return;
            }

            if (e.LeftButton != MouseButtonState.Pressed) return;
            Point currentPosition = e.GetPosition(null);
            if (Math.Abs(currentPosition.X - _dragStartPoint.X) > SystemParameters.MinimumHorizontalDragDistance ||
                Math.Abs(currentPosition.Y - _dragStartPoint.Y) > SystemParameters.MinimumVerticalDragDistance)
            {
                var sourceList = sender as ListBox;
                var dataItem = GetDataFromListBox(sourceList, e.GetPosition(sourceList));

                if (dataItem is LineFormat lineFormat)
                {
                    // Dragging one of several selected lines moves them all as a List<LineFormat>.
                    // Otherwise only the line under the pointer moves, even if it is not selected.
                    if (LineListBox.SelectedItems.Count > 1 && LineListBox.SelectedItems.Contains(lineFormat))
                    {
                        var selectedItems = LineListBox.SelectedItems.Cast<LineFormat>().ToList();
                        DragDrop.DoDragDrop(sourceList, selectedItems, DragDropEffects.Move);
                    }
                    else
                    {
                        DragDrop.DoDragDrop(sourceList, lineFormat, DragDropEffects.Move);
                    }
                }
            }
        }        
        private void FavListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var listBox = (ListBox)sender;
            // Refreshing the default view re-applies its sorting, filtering or grouping. With no
            // view, the null-conditional call does nothing.
            var view = CollectionViewSource.GetDefaultView(listBox.ItemsSource);
            view?.Refresh();
        }
        private void TextBox_ContextMenuOpening(object sender, ContextMenuEventArgs e)
        {
            // Same edit-mode gate as ContextMenu_Opening, applied to a line's TextBox menu.
            if (!ViewModel.IsEditOption)
            {
                e.Handled = true;
            }
        }
    }
}
