using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

namespace TextbookGUI.Drag
{
    /// <summary>
    /// Draws the one insertion line that shows where a drop on a list lands: at the top or the
    /// bottom edge of a ListBoxItem.
    /// </summary>
    public static class DropAdornerManager
    {
        private static InsertionAdorner _adorner;

        /// <summary>
        /// Replaces any earlier line with one before or after the item.
        /// </summary>
        public static void Show(ListBoxItem item, bool insertBefore)
        {
            Clear();
            var layer = AdornerLayer.GetAdornerLayer(item);
            if (layer == null) return;
            _adorner = new InsertionAdorner(item, insertBefore);
            layer.Add(_adorner);
        }

        public static void Clear()
        {
            if (_adorner == null) return;
            AdornerLayer.GetAdornerLayer(_adorner.AdornedElement)?.Remove(_adorner);
            _adorner = null;
        }

        private class InsertionAdorner : Adorner
        {
            private readonly bool _insertBefore;

            public InsertionAdorner(UIElement item, bool insertBefore) : base(item)
            {
                _insertBefore = insertBefore;
                // The line must not take the drag events from the list below it.
                IsHitTestVisible = false;
            }

            protected override void OnRender(DrawingContext drawingContext)
            {
                var size = AdornedElement.RenderSize;
                double y = _insertBefore ? 0 : size.Height;
                drawingContext.DrawLine(new Pen(Brushes.DodgerBlue, 2), new Point(0, y), new Point(size.Width, y));
            }
        }
    }
}
