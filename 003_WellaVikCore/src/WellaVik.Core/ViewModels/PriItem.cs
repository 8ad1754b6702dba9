/*
 * Holds one PRI value and its check state for a bound check box list. Setting IsChecked raises
 * PropertyChanged every time, even when the value doesn't change.
 */
using System.ComponentModel;

namespace WellaVik.Core.ViewModels
{
    /// <summary>
    /// One PRI choice of the filter's check box list.
    /// </summary>
    public class PriItem : INotifyPropertyChanged
    {
        private bool _isChecked;

        public event PropertyChangedEventHandler PropertyChanged;

        public string Pri { get; }

        public bool IsChecked
        {
            get { return _isChecked; }
            set
            {
                _isChecked = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsChecked)));
            }
        }

        public PriItem(string pri)
        {
            Pri = pri;
        }
    }
}
