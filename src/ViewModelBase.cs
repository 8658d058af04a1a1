/*
 * Base for the view models here, providing PropertyChanged notification to WPF bindings.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace ObveRa.Common
{
    public class ViewModelBase : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// CallerMemberName fills in the calling property's name when no argument is passed.
        /// </summary>
        protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Does nothing here; derived classes override it to release their own resources.
        /// </summary>
        public virtual void Dispose()
        {
        }
    }
}
