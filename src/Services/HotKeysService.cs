using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows.Input;
using System.Windows.Interop;
using WindowsFirewallControl.Enums;
using WindowsFirewallControl.Logger;

namespace WindowsFirewallControl.Services
{
    /// <summary>
    /// The five global hot keys of the Options tab. A hot key is stored as text such as
    /// "Ctrl+Shift+F5": modifiers first, then one of the key names of Keys; an empty text means no
    /// hot key. They are registered with Windows on a hidden message window, which receives
    /// WM_HOTKEY from any application.
    /// </summary>
    internal class HotKeysService
    {
        #region Native

        private const int WM_HOTKEY = 0x0312;
        private const uint MOD_ALT = 0x0001;
        private const uint MOD_CONTROL = 0x0002;
        private const uint MOD_SHIFT = 0x0004;
        private const uint MOD_NOREPEAT = 0x4000;

        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool RegisterHotKey(IntPtr hWnd, int id, uint modifiers, uint virtualKey);

        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool UnregisterHotKey(IntPtr hWnd, int id);

        #endregion

        #region Non-public members

        // The hot key id of each setting is its index here plus one.
        private static readonly RegValue[] m_HotKeys =
        {
            RegValue.HotKeyMainPanel,
            RegValue.HotKeyRulesPanel,
            RegValue.HotKeyConnectionsPanel,
            RegValue.HotKeyProfile,
            RegValue.HotKeyElevate
        };

        private readonly HwndSource m_Window;

        #endregion

        public HotKeysService()
        {
            // A message-only window (parent HWND_MESSAGE): never shown, but receives WM_HOTKEY.
            m_Window = new HwndSource(new HwndSourceParameters("HotKeys") { ParentWindow = new IntPtr(-3), WindowStyle = 0 });
            m_Window.AddHook(WndProc);

            for (var key = Key.A; key <= Key.Z; key++)
            {
                Keys.Add(key.ToString(), (int)key);
            }

            for (var key = Key.D0; key <= Key.D9; key++)
            {
                Keys.Add((key - Key.D0).ToString(), (int)key);
            }

            for (var key = Key.F1; key <= Key.F12; key++)
            {
                Keys.Add(key.ToString(), (int)key);
            }

            for (var key = Key.NumPad0; key <= Key.NumPad9; key++)
            {
                Keys.Add("Num " + (key - Key.NumPad0), (int)key);
            }

            // Named here: PageUp and PageDown share their numbers with Prior and Next.
            Keys.Add("Insert", (int)Key.Insert);
            Keys.Add("Delete", (int)Key.Delete);
            Keys.Add("Home", (int)Key.Home);
            Keys.Add("End", (int)Key.End);
            Keys.Add("PageUp", (int)Key.PageUp);
            Keys.Add("PageDown", (int)Key.PageDown);
            Keys.Add("Left", (int)Key.Left);
            Keys.Add("Up", (int)Key.Up);
            Keys.Add("Right", (int)Key.Right);
            Keys.Add("Down", (int)Key.Down);
        }

        /// <summary>
        /// The keys a hot key can end with: the name shown in its text -> the number of its Key.
        /// </summary>
        public Dictionary<string, int> Keys { get; } = new Dictionary<string, int>();

        /// <summary>
        /// Registers the five hot keys from their stored texts.
        /// </summary>
        public void Register()
        {
            foreach (var hotKey in m_HotKeys)
            {
                RegisterHotKey(hotKey, RegistryService.GetValue(hotKey, string.Empty));
            }
        }

        /// <summary>
        /// Stores the new text of one hot key and registers it in place of the old one.
        /// </summary>
        public void UpdateHotKey(RegValue hotKey, string text)
        {
            RegistryService.SetValue(hotKey, text ?? string.Empty);
            RegisterHotKey(hotKey, text);
        }

        private void RegisterHotKey(RegValue hotKey, string text)
        {
            var id = Array.IndexOf(m_HotKeys, hotKey) + 1;

            UnregisterHotKey(m_Window.Handle, id);

            if (string.IsNullOrEmpty(text))
            {
                return;
            }

            var parts = text.Split('+');
            uint modifiers = MOD_NOREPEAT;

            for (var i = 0; i < parts.Length - 1; i++)
            {
                switch (parts[i])
                {
                    case "Ctrl":
                        modifiers |= MOD_CONTROL;
                        break;
                    case "Shift":
                        modifiers |= MOD_SHIFT;
                        break;
                    case "Alt":
                        modifiers |= MOD_ALT;
                        break;
                }
            }

            if (!Keys.TryGetValue(parts[parts.Length - 1], out var key))
            {
                Log.Warning(208, "A global hot key has an unknown key.", $"Hot key: {hotKey}", $"Keys: {text}");
                return;
            }

            // Fails when another program holds the same combination.
            if (!RegisterHotKey(m_Window.Handle, id, modifiers, (uint)KeyInterop.VirtualKeyFromKey((Key)key)))
            {
                Log.Warning(209, "A global hot key could not be registered.", $"Hot key: {hotKey}", $"Keys: {text}", $"Error: {Marshal.GetLastWin32Error()}");
            }
        }

        private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            if (msg != WM_HOTKEY)
            {
                return IntPtr.Zero;
            }

            var id = wParam.ToInt32();

            if (id < 1 || id > m_HotKeys.Length)
            {
                return IntPtr.Zero;
            }

            handled = true;

            switch (m_HotKeys[id - 1])
            {
                case RegValue.HotKeyMainPanel:
                    Manager.Instance.ViewManager.OpenMainPanel();
                    break;
                case RegValue.HotKeyRulesPanel:
                    Manager.Instance.ViewManager.OpenRulesPanel();
                    break;
                case RegValue.HotKeyConnectionsPanel:
                    Manager.Instance.ViewManager.OpenConnectionsPanel();
                    break;
                case RegValue.HotKeyProfile:
                    ToggleProfile();
                    break;
                case RegValue.HotKeyElevate:
                    ToggleElevation();
                    break;
            }

            return IntPtr.Zero;
        }

        /// <summary>
        /// Steps through the filtering profiles High, Medium and Low (text 310). No Filtering is
        /// left out: a key press never turns the firewall off.
        /// </summary>
        private static void ToggleProfile()
        {
            if (!Manager.Instance.IsAvailable || !Manager.Instance.IsAdmin)
            {
                return;
            }

            switch (Manager.Instance.Profile)
            {
                case Profile.High:
                    Manager.Instance.Profile = Profile.Medium;
                    break;
                case Profile.Medium:
                    Manager.Instance.Profile = Profile.Low;
                    break;
                default:
                    Manager.Instance.Profile = Profile.High;
                    break;
            }
        }

        /// <summary>
        /// Request elevation / Remove elevation (text 311): restarts the program elevated, or, when
        /// it is elevated, through the shell, which starts it with the user's plain rights.
        /// </summary>
        private static void ToggleElevation()
        {
            if (App.IsAdministrator)
            {
                Manager.Instance.RestartProcedure("explorer.exe", $"\"{App.ApplicationLocation}\"", false);
            }
            else
            {
                Manager.Instance.RestartProcedure(App.ApplicationLocation, null, true);
            }
        }
    }
}
