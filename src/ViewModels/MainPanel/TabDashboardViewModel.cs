/*
 * Builds the dashboard's status texts and colors from Manager.Instance. UpdateStatus reads the
 * current Profile, plus the inbound mode and firewall location from ProxyClient, and sets four
 * translated strings. Each string setter raises change notices for itself and its own color
 * property, and UpdateStatus then raises them for GlobalColor and GlobalPath. Colors and the icon
 * path are never stored: each read recomputes them by comparing the displayed strings with the
 * translation keys that produced them, so these getters rely on TranslationService returning the
 * same text for a key every time. UpdateStatus runs once in the constructor and must be called
 * again to refresh.
 */
using System.Windows.Input;
using WindowsFirewallControl.Common;
using WindowsFirewallControl.Services;

namespace WindowsFirewallControl.ViewModels.MainPanel
{
    internal class TabDashboardViewModel : BaseViewModel, Interfaces.ITabViewModel
    {
        string m_FirewallState = null;
        string m_InboundMode = null;
        string m_OutboundMode = null;
        string m_FirewallLocation = null;

        public ICommand HelpCommand { get; } = new RelayCommand(() =>
        {
            Manager.Instance.OpenHelpFile(HelpFile.Home);
        });

        internal TabDashboardViewModel()
        {
            UpdateStatus();
        }

        /// <summary>
        /// The inbound text is fixed for the High and Disabled profiles and is read from
        /// ProxyClient only for Medium and Low. A profile value not listed here leaves all three
        /// strings unchanged.
        /// </summary>
        internal void UpdateStatus()
        {
            switch (Manager.Instance.Profile)
            {
                case Profile.High:
                    FirewallState = TranslationService.GetValue("074");
                    InboundMode = TranslationService.GetValue("081");
                    OutboundMode = TranslationService.GetValue("081");
                    break;
                case Profile.Medium:
                    FirewallState = TranslationService.GetValue("074");
                    InboundMode = GetInboundMode();
                    OutboundMode = TranslationService.GetValue("080");
                    break;
                case Profile.Low:
                    FirewallState = TranslationService.GetValue("074");
                    InboundMode = GetInboundMode();
                    OutboundMode = TranslationService.GetValue("079");
                    break;
                case Profile.Disabled:
                    FirewallState = TranslationService.GetValue("075");
                    InboundMode = TranslationService.GetValue("078");
                    OutboundMode = TranslationService.GetValue("078");
                    break;
            }

            // MixedLocation sets nothing, so FirewallLocation keeps its previous value, which is
            // null when this runs from the constructor.
            switch(Manager.Instance.ProxyClient.GetFirewallLocation())
            {
                case LocationCode.Domain:
                    FirewallLocation = TranslationService.GetValue("775");
                    break;
                case LocationCode.Private:
                    FirewallLocation = TranslationService.GetValue("776");
                    break;
                case LocationCode.Public:
                    FirewallLocation = TranslationService.GetValue("777");
                    break;
                case LocationCode.AllLocation:
                    FirewallLocation = TranslationService.GetValue("778");
                    break;
                case LocationCode.MixedLocation:
                    break;
            }

            // GlobalColor and GlobalPath depend on all three strings, so they are notified once
            // here, after every setter has run, instead of inside each setter.
            OnPropertyChanged("GlobalColor");
            OnPropertyChanged("GlobalPath");
        }

        /// <summary>
        /// Maps ProxyClient's inbound mode onto the same translation keys the profiles use; an
        /// unlisted mode yields an empty string.
        /// </summary>
        private string GetInboundMode()
        {
            switch (Manager.Instance.ProxyClient.GetInboundMode())
            {
                case WindowsFirewallControl.InboundMode.InboundAllowAll:
                    return TranslationService.GetValue("078");
                case WindowsFirewallControl.InboundMode.InboundAllow:
                    return TranslationService.GetValue("079");
                case WindowsFirewallControl.InboundMode.InboundBlockAll:
                    return TranslationService.GetValue("081");
                case WindowsFirewallControl.InboundMode.InboundBlock:
                    return TranslationService.GetValue("080");
            }
            return string.Empty;
        }

        /// <summary>
        /// ARGB hex strings returned by the color getters.
        /// </summary>
        private const string m_ColorGreen = "#FF57B573";
        private const string m_ColorOrange = "#FFFF9200";
        private const string m_ColorRed = "#FFD33D41";

        public string FirewallState
        {
            get
            {
                return m_FirewallState;
            }
            set
            {
                m_FirewallState = value;
                OnPropertyChanged("FirewallState");
                OnPropertyChanged("FirewallStateColor");
            }
        }

        public string InboundMode
        {
            get
            {
                return m_InboundMode;
            }
            set
            {
                m_InboundMode = value;
                OnPropertyChanged("InboundMode");
                OnPropertyChanged("InboundModeColor");
            }
        }

        public string OutboundMode
        {
            get
            {
                return m_OutboundMode;
            }
            set
            {
                m_OutboundMode = value;
                OnPropertyChanged("OutboundMode");
                OnPropertyChanged("OutboundModeColor");
            }
        }

        public string FirewallLocation
        {
            get
            {
                return m_FirewallLocation;
            }
            set
            {
                m_FirewallLocation = value;
                OnPropertyChanged("FirewallLocation");
            }
        }

        /// <summary>
        /// Red only when the state text equals key "075", which UpdateStatus sets for the Disabled
        /// profile; any other text, including null, gives green.
        /// </summary>
        public string FirewallStateColor
        {
            get
            {
                if (FirewallState == TranslationService.GetValue("075"))
                    return m_ColorRed;
                return m_ColorGreen;
            }
        }

        /// <summary>
        /// Red when the inbound text came from key "078" or "079". For example, Medium with
        /// InboundAllow sets "079" and shows red, while InboundBlock sets "080" and shows green.
        /// </summary>
        public string InboundModeColor
        {
            get
            {
                if (InboundMode == TranslationService.GetValue("078") ||
                    InboundMode == TranslationService.GetValue("079"))
                    return m_ColorRed;
                return m_ColorGreen;
            }
        }

        /// <summary>
        /// Three levels: "078" is red, "079" is orange, and anything else is green; for example,
        /// the Low profile sets "079" for outbound and shows orange.
        /// </summary>
        public string OutboundModeColor
        {
            get
            {
                if (OutboundMode == TranslationService.GetValue("078"))
                    return m_ColorRed;
                else if (OutboundMode == TranslationService.GetValue("079"))
                    return m_ColorOrange;

                return m_ColorGreen;
            }
        }

        /// <summary>
        /// A disabled state wins as red, then "079" in either direction gives orange, and otherwise
        /// green. For example, Medium with InboundAllow has state "074" and inbound "079", so it
        /// gives orange even though InboundModeColor shows red.
        /// </summary>
        public string GlobalColor
        {
            get
            {
                if (FirewallState == TranslationService.GetValue("075"))
                    return m_ColorRed;
                else if (InboundMode == TranslationService.GetValue("079") ||
                         OutboundMode == TranslationService.GetValue("079"))
                    return m_ColorOrange;
                return m_ColorGreen;
            }
        }

        /// <summary>
        /// Uses the same conditions as GlobalColor's red and orange cases to choose between two
        /// path geometries, so the second geometry appears exactly when GlobalColor is green.
        /// </summary>
        public string GlobalPath
        {
            get
            {
                if (FirewallState == TranslationService.GetValue("075") ||
                    InboundMode == TranslationService.GetValue("079") ||
                         OutboundMode == TranslationService.GetValue("079"))
                    return @"M 0,12 A 1,1 0 0 1 23,12 M 0,12 A 1,1 1 0 0 23,12 M 11.5,4 11.5,16 M 11.5,18 11.5,20";
                else
                    return @"M 0,12 A 1,1 0 0 1 23,12 M 0,12 A 1,1 1 0 0 23,12 M 6,12 11,17 17,7";
            }
        }
    }
}
