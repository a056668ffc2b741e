using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace TextbookGUI.Models
{
    /// <summary>
    /// A textbook of the project: its ID, which names its resource, and its name.
    /// </summary>
    public class Textbooks : INotifyPropertyChanged
    {
        private string _bookName;

        public string BookID { get; set; }

        public string BookName
        {
            get => _bookName;
            set
            {
                if (_bookName == value) return;
                _bookName = value;
                OnPropertyChanged();
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged([CallerMemberName] string name = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }
}
