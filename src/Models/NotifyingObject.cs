using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace TextbookGUI.Models
{
    /// <summary>
    /// Base of the models whose changes the view and the dirty flag follow.
    /// </summary>
    public abstract class NotifyingObject : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged([CallerMemberName] string name = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        /// <summary>
        /// Stores the value and raises PropertyChanged; false when the value was already set.
        /// </summary>
        protected bool Set<T>(ref T field, T value, [CallerMemberName] string name = null)
        {
            if (Equals(field, value)) return false;
            field = value;
            OnPropertyChanged(name);
            return true;
        }

        /// <summary>
        /// A shallow copy that no one listens to yet.
        /// </summary>
        protected object CopyWithoutListeners()
        {
            var copy = (NotifyingObject)MemberwiseClone();
            copy.PropertyChanged = null;
            return copy;
        }
    }
}
