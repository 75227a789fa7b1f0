/*
 * Holds a progress percentage and raises a property-change notification on every set, even when
 * the new value equals the current one.
 */
using WindowsFirewallControl.Common;

namespace WindowsFirewallControl.Model
{
    internal class DataProgress : BasePropertyChanged
    {
        private double m_Percentage;
        public double Percentage 
        { 
            get => m_Percentage; 
            set 
            { 
                m_Percentage = value;
                OnPropertyChanged(nameof(Percentage));
            }
        }
    }
}
