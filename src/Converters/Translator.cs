using System.ComponentModel;
using WindowsFirewallControl.Services;

namespace WindowsFirewallControl.Converters
{
    /// <summary>
    /// Source of every text binding in the views: [key] gives the text of that key, and
    /// Invalidate makes all bound texts read again after the language changes.
    /// </summary>
    public class Translator : INotifyPropertyChanged
    {
        public static Translator Instance { get; } = new Translator();

        public event PropertyChangedEventHandler PropertyChanged;

        public string this[string key] => TranslationService.GetValue(key);

        public void Invalidate()
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Item[]"));
        }
    }
}
