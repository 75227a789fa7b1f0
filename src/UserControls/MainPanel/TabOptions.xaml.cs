/*
 * Records hotkey combinations typed into five text boxes and passes them to the options view
 * model. On key down, the held modifiers and the pressed key are built into a text such as
 * "Ctrl+Shift+F5", which is stored in the view-model property picked by the box's Tag (1 to 5). On
 * key up, an incomplete combination is cleared and the matching view-model update method is
 * called. The view model comes from DataContextChanged, so it must be set before any key is
 * handled.
 */
using System;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using WindowsFirewallControl.ViewModels.MainPanel;

namespace WindowsFirewallControl.UserControls.MainPanel
{
    public partial class TabOptions
    {
        private TabOptionsViewModel _vm;

        public TabOptions()
        {
            InitializeComponent();
            DataContextChanged += OnDataContextChanged;
        }

        private void TextBoxPreviewKeyDown(object sender, KeyEventArgs e)
        {
            // When Alt is held, WPF reports Key.System and puts the real key in SystemKey, so this
            // recovers the actual key in combinations such as Alt+F4.
            Key key = (e.Key == Key.System ? e.SystemKey : e.Key);
            // Windows keys and Tab are left unhandled so they keep their normal behaviour, such as
            // Tab moving focus.
            if (key == Key.LWin || key == Key.RWin || key == Key.Tab)
                return;

            var hotKey = new StringBuilder();
            if ((Keyboard.Modifiers & ModifierKeys.Control) != 0)
                hotKey.Append("Ctrl+");

            if ((Keyboard.Modifiers & ModifierKeys.Shift) != 0)
                hotKey.Append("Shift+");

            if ((Keyboard.Modifiers & ModifierKeys.Alt) != 0)
                hotKey.Append("Alt+");

            // A modifier pressed alone adds no key name and leaves a text such as "Ctrl+", which
            // key up then clears.
            if (key != Key.LeftCtrl && key != Key.RightCtrl && key != Key.LeftAlt && key != Key.RightAlt &&
                key != Key.LeftShift && key != Key.RightShift)
            {
                int keyValue = (int)key;
                // Looks up the name registered for the key's numeric code; if no entry matches,
                // the name is null and nothing is appended.
                string keyName = Manager.Instance.HotKeysService.Keys.FirstOrDefault(x => x.Value == keyValue).Key;
                hotKey.Append(keyName);
            }

            string combination = hotKey.ToString();

            // A combination already held by any of the five actions is refused, so no two actions
            // share a hotkey.
            if (_vm.MpHotKeyText == combination || _vm.RpHotKeyText == combination ||
                _vm.CpHotKeyText == combination || _vm.ProfileHotKeyText == combination ||
                _vm.ElevateHotKeyText == combination)
            {
                e.Handled = true;
                return;
            }

            switch (Convert.ToInt32(((TextBox)sender).Tag))
            {
                case 1:
                    _vm.MpHotKeyText = combination;
                    break;
                case 2:
                    _vm.RpHotKeyText = combination;
                    break;
                case 3:
                    _vm.CpHotKeyText = combination;
                    break;
                case 4:
                    _vm.ProfileHotKeyText = combination;
                    break;
                case 5:
                    _vm.ElevateHotKeyText = combination;
                    break;
            }

            e.Handled = true;
        }

        private void TextBoxPreviewKeyUp(object sender, KeyEventArgs e)
        {
            if (!(DataContext is TabOptionsViewModel))
                return;

            switch (Convert.ToInt32(((TextBox)sender).Tag))
            {
                case 1:
                    // A text without "+" (a lone key such as "F5") or ending in "+" (only
                    // modifiers) is not a full hotkey and is emptied before the view model applies
                    // it.
                    if (!_vm.MpHotKeyText.Contains('+') || _vm.MpHotKeyText.EndsWith("+"))
                        _vm.MpHotKeyText = string.Empty;

                    _vm.UpdateHotKeyMainPanel();
                    break;
                case 2:
                    if (!_vm.RpHotKeyText.Contains('+') || _vm.RpHotKeyText.EndsWith("+"))
                        _vm.RpHotKeyText = string.Empty;

                    _vm.UpdateHotKeyRulesPanel();
                    break;
                case 3:
                    if (!_vm.CpHotKeyText.Contains('+') || _vm.CpHotKeyText.EndsWith("+"))
                        _vm.CpHotKeyText = string.Empty;

                    _vm.UpdateHotKeyConnectionsPanel();
                    break;
                case 4:
                    if (!_vm.ProfileHotKeyText.Contains('+') || _vm.ProfileHotKeyText.EndsWith("+"))
                        _vm.ProfileHotKeyText = string.Empty;

                    _vm.UpdateHotKeyProfileToggle();
                    break;
                case 5:
                    if (!_vm.ElevateHotKeyText.Contains('+') || _vm.ElevateHotKeyText.EndsWith("+"))
                        _vm.ElevateHotKeyText = string.Empty;

                    _vm.UpdateHotKeyElevate();
                    break;
            }
        }

        private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Any other kind of data context leaves the previous view model in place.
            if (e.NewValue is TabOptionsViewModel vm)
                _vm = vm;
        }
    }
}
