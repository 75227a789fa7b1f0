namespace WindowsFirewallControl.Common
{
    /// <summary>
    /// IsAvailable is false while the firewall is locked; IsAdmin is false when changes need rights
    /// the user does not have.
    /// </summary>
    public class BaseViewModel : BasePropertyChanged
    {
        private bool m_IsAvailable;
        private bool m_IsAdmin;

        public bool IsAvailable
        {
            get => m_IsAvailable;
            set
            {
                m_IsAvailable = value;
                OnPropertyChanged(nameof(IsAvailable));
            }
        }

        public bool IsAdmin
        {
            get => m_IsAdmin;
            set
            {
                m_IsAdmin = value;
                OnPropertyChanged(nameof(IsAdmin));
            }
        }
    }
}
