using System.Windows.Controls;

namespace WindowsFirewallControl.Utils
{
    /// <summary>
    /// A ListBox that scrolls its selected item into view whenever the selection changes, e.g.
    /// when a new entry is added and selected from code.
    /// </summary>
    public class AutoListBox : ListBox
    {
        protected override void OnSelectionChanged(SelectionChangedEventArgs e)
        {
            base.OnSelectionChanged(e);

            if (SelectedItem != null)
            {
                ScrollIntoView(SelectedItem);
            }
        }
    }
}
