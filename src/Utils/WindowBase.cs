/*
 * A base window that exposes a bindable ExtendedWidth, 120 pixels by default, with change
 * notification. It closes itself on a middle mouse click.
 */
using System.Windows;
using System.Windows.Input;

namespace WindowsFirewallControl.Utils
{
    public class WindowBase : Window, System.ComponentModel.INotifyPropertyChanged
    {
        private GridLength m_ExtendedWidth = new GridLength(120, GridUnitType.Pixel);

        public GridLength ExtendedWidth
        {
            get
            {
                return m_ExtendedWidth;
            }
            set
            {
                m_ExtendedWidth = value;
                // Raising PropertyChanged lets bindings on ExtendedWidth pick up values set in
                // code, such as those restored by WindowPlacement.
                OnPropertyChanged("ExtendedWidth");
            }
        }

        protected override void OnMouseDown(MouseButtonEventArgs e)
        {
            if (e.ChangedButton == MouseButton.Middle)
            {
                // base.OnMouseDown still runs after Close, so the click is passed on as usual.
                Close();
            }

            base.OnMouseDown(e);
        }

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        protected virtual void OnPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
            }
        }
    }
}
