using System;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using WindowsFirewallControl.Common;
using WindowsFirewallControl.Data;
using WindowsFirewallControl.Enums;
using WindowsFirewallControl.Services;
using WindowsFirewallControl.Utils;

namespace WindowsFirewallControl.Views
{
    /// <summary>
    /// Shows a blocked connection of a program and creates the rule the user picks for it.
    /// </summary>
    public partial class NotificationDialog : WindowBase
    {
        #region Non-public members

        private static readonly string[] m_EditFields = { "EditName", "EditLocalPorts", "EditRemotePorts", "EditRemoteAddresses" };

        private readonly DispatcherTimer m_CloseTimer = new DispatcherTimer();

        private void Initialize()
        {
            // The edit fields start from the rule of the connection and the locations chosen for
            // new rules.
            var location = RuleServices.GetLocation();
            Data.IsDomain = (location & LocationCode.Domain) != 0;
            Data.IsPrivate = (location & LocationCode.Private) != 0;
            Data.IsPublic = (location & LocationCode.Public) != 0;
            Data.DirectionIndex = (byte)Data.Rule.Direction;
            Data.ProtocolIndex = Data.Protocols.FirstOrDefault(x => x.Value == Data.Rule.Protocol).Key;

            // Bottom right of the work area, unless a stored placement is restored.
            Left = SystemParameters.WorkArea.Right - Width;
            Top = SystemParameters.WorkArea.Bottom - Height;
            WindowPlacement.RestorePosition(this, RegValue.PlacementNotification);

            Topmost = Manager.Instance.NotificationOnTop;
            Title = App.ApplicationName + " - " + TranslationService.GetValue("800");

            m_CloseTimer.Tick += CloseTimerTick;
            StartCloseTimer();
            Data.PropertyChanged += DataPropertyChanged;

            Manager.Instance.PlayNotificationSound();
        }

        /// <summary>
        /// Timeout 0 keeps the notification open until the user answers it.
        /// </summary>
        private void StartCloseTimer()
        {
            m_CloseTimer.Stop();

            if (Manager.Instance.Timeout > 0 && !Data.IsEditing)
            {
                m_CloseTimer.Interval = TimeSpan.FromSeconds(Manager.Instance.Timeout);
                m_CloseTimer.Start();
            }
        }

        private void CloseTimerTick(object sender, EventArgs e)
        {
            Close();
        }

        private void DataPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // A repeated connection starts the wait again; no time runs out while editing.
            if (e.PropertyName == "Count" || e.PropertyName == "IsEditing")
                StartCloseTimer();
        }

        private void AllowClick(object sender, RoutedEventArgs e)
        {
            CreateRule(RuleAction.Allow, false);
        }

        private void BlockClick(object sender, RoutedEventArgs e)
        {
            CreateRule(RuleAction.Block, false);
        }

        private void AllowTemporarilyClick(object sender, RoutedEventArgs e)
        {
            CreateRule(RuleAction.Allow, true);
        }

        private void BlockTemporarilyClick(object sender, RoutedEventArgs e)
        {
            CreateRule(RuleAction.Block, true);
        }

        private void CustomizeClick(object sender, RoutedEventArgs e)
        {
            Data.IsEditing = true;
        }

        private void BackClick(object sender, RoutedEventArgs e)
        {
            Data.IsEditing = false;
        }

        private void IgnoreClick(object sender, RoutedEventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Without customizing, the rule applies to the whole program in the direction chosen for
        /// new rules; customized, it takes the edit fields. A temporary rule is removed again after
        /// the expiration time, and at the latest when the program starts again.
        /// </summary>
        private void CreateRule(RuleAction action, bool temporary)
        {
            if (Data.IsEditing && m_EditFields.Any(x => !string.IsNullOrEmpty(Data[x])))
                return;

            var rule = new Rule
            {
                Name = Data.EditName,
                Program = Data.Rule.Program,
                Action = action,
                InterfaceTypes = "All",
                Location = GetLocation(),
                Group = temporary ? ProfilesService.TemporaryGroup : ProfilesService.DefaultGroup,
                Source = TranslationService.GetValue("235")
            };

            if (Data.IsEditing)
            {
                rule.Direction = Data.EditDirection;
                rule.Protocol = Data.EditProtocol;
                rule.RemoteAddresses = Data.EditRemoteAddresses;

                if (Data.IsPortEnabled)
                {
                    rule.LocalPorts = Data.EditLocalPorts;
                    rule.RemotePorts = Data.EditRemotePorts;
                }
            }
            else
            {
                rule.Direction = RuleServices.GetDirection();
                rule.Protocol = 256;
            }

            if (temporary)
            {
                // The rules panel recognizes temporary rules by this English text.
                rule.Description = Manager.Instance.Expiration > 0 ? $"Rule valid until {DateTime.Now.AddMinutes(Manager.Instance.Expiration):t}" : "Rule valid until WFC restart";
            }

            Manager.Instance.ProxyClientElevated.CreateRule(rule);

            if (temporary && Manager.Instance.Expiration > 0)
                DeleteWhenExpired(rule, TimeSpan.FromMinutes(Manager.Instance.Expiration));

            Manager.Instance.ViewManager.RulesPanel?.ViewModel?.Refresh(false);

            Close();
        }

        /// <summary>
        /// Domain, Private and Public are bits 1, 2 and 4; all three is int.MaxValue, as
        /// RuleServices.GetLocation gives it.
        /// </summary>
        private int GetLocation()
        {
            if (Data.IsDomain && Data.IsPrivate && Data.IsPublic)
                return int.MaxValue;

            return (Data.IsDomain ? LocationCode.Domain : 0) | (Data.IsPrivate ? LocationCode.Private : 0) | (Data.IsPublic ? LocationCode.Public : 0);
        }

        /// <summary>
        /// The service assigns the rule its id, so the expired rule is found again by its group,
        /// description, name and program. A rule moved to another group since then loses its
        /// description there and is kept. The running timer is held by the dispatcher, so it
        /// outlives this notification.
        /// </summary>
        private static void DeleteWhenExpired(Rule rule, TimeSpan delay)
        {
            var timer = new DispatcherTimer { Interval = delay };
            timer.Tick += async (s, e) =>
            {
                timer.Stop();

                var rules = await Manager.Instance.ProxyClient.GetRules();

                var rulesMessage = new RulesMessage();
                rulesMessage.Rules.AddRange(rules.Where(x => x.Group == rule.Group
                                                             && x.Description == rule.Description
                                                             && x.Name == rule.Name
                                                             && x.Program == rule.Program));

                if (rulesMessage.Rules.Count == 0)
                    return;

                await Manager.Instance.ProxyClientElevated.DeleteRules(rulesMessage);
                Manager.Instance.ViewManager.RulesPanel?.ViewModel?.Refresh(false);
            };
            timer.Start();
        }

        #endregion

        #region Constructors

        public NotificationDialog(NotificationData data)
        {
            Data = data;
            DataContext = data;
            InitializeComponent();
            Initialize();
        }

        #endregion

        #region Properties

        public NotificationData Data { get; }

        #endregion

        #region Overrides

        protected override void OnKeyDown(KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
                Close();

            base.OnKeyDown(e);
        }

        protected override void OnClosing(CancelEventArgs e)
        {
            m_CloseTimer.Stop();
            m_CloseTimer.Tick -= CloseTimerTick;
            Data.PropertyChanged -= DataPropertyChanged;

            WindowPlacement.SavePosition(this, RegValue.PlacementNotification);

            base.OnClosing(e);
        }

        #endregion
    }
}
