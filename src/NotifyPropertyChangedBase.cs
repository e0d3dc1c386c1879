/*
 * Raises PropertyChanged with the given property name, doing nothing when no handler is attached;
 * subclasses call it from their setters.
 */
using System.ComponentModel;

namespace Rennetia
{
    public class NotifyPropertyChangedBase : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected void NotifyPropertyChanged(string Name)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(Name));
            }
        }
    }
}
