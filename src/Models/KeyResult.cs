namespace TextbookGUI.Models
{
    /// <summary>
    /// What MainViewModel.HandleKey asks of the view: nothing, text inserted at a position, or
    /// the focus moved to a line, with the caret at an index or at the end.
    /// </summary>
    public class KeyResult
    {
        public bool Handled { get; private set; }
        public string TextToInsert { get; private set; }
        public int InsertPosition { get; private set; }
        public bool MoveFocus { get; private set; }
        public int? TargetLineIndex { get; private set; }
        public int? CaretIndex { get; private set; }

        public static KeyResult NotHandled() => new KeyResult();

        public static KeyResult InsertText(string text, int position) =>
            new KeyResult { Handled = true, TextToInsert = text, InsertPosition = position };

        public static KeyResult MoveToLine(int index, int? caret = null) =>
            new KeyResult { Handled = true, MoveFocus = true, TargetLineIndex = index, CaretIndex = caret };
    }
}
