using System.ComponentModel;

namespace WindowsFirewallControl.Common
{
    /// <summary>
    /// Raises PropertyChanged for the bindings of the views.
    /// </summary>
    public class BasePropertyChanged : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
