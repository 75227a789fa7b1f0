/*
 * Holds one named exception entry and whether it may be deleted.
 */
using WindowsFirewallControl.Common;

namespace WindowsFirewallControl.ViewModels.MainPanel
{
    public class ExceptionData : BasePropertyChanged
    {
        /// <summary>
        /// Every new entry starts deletable until set false.
        /// </summary>
        public bool CanDelete { get; set; } = true;
        public ExceptionData(string name)
        {
            Name = name;
        }

        public string Name { get; set; }
    }
}
