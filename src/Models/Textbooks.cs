namespace TextbookGUI.Models
{
    /// <summary>
    /// A textbook of the project: its ID, which names its resource, and its name.
    /// </summary>
    public class Textbooks : NotifyingObject
    {
        private string _bookName;

        public string BookID { get; set; }

        public string BookName
        {
            get => _bookName;
            set => Set(ref _bookName, value);
        }
    }
}
