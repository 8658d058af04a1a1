/*
 * Holds a named item with two independently bindable flags, IsChecked and EqualsValue. Each flag
 * raises PropertyChanged only when its value actually changes, so repeated identical sets do not
 * refresh bindings; Name raises no notification at all.
 */
using System.ComponentModel;

namespace ObveRa.Common
{
    public class CheckableItem : INotifyPropertyChanged
    {
        private bool isChecked;
        private bool equalsValue;
        public string Name { get; set; }
        public bool IsChecked
        {
            get { return isChecked; }
            set
            {
                if (isChecked != value)
                {
                    isChecked = value;
                    OnPropertyChanged(nameof(IsChecked));
                }
            }
        }
        public bool EqualsValue
        {
            get { return equalsValue; }
            set
            {
                if (equalsValue != value)
                {
                    equalsValue = value;
                    OnPropertyChanged(nameof(EqualsValue));
                }
            }
        }
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// The null-conditional call means an item with no subscribers raises nothing and does not
        /// throw.
        /// </summary>
        protected void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }

}
