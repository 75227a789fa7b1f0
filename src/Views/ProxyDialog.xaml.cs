/*
 * Lets the user edit proxy settings without touching the stored ProxyData until they confirm: the
 * constructor copies address, username and password into local fields, and the bound properties
 * edit only those copies. The "1" action writes the copies back and sets InUse, while any other
 * action just clears InUse. Both paths close the window.
 */
using System.Windows;
using System.Windows.Input;
using WindowsFirewallControl.Common;
using WindowsFirewallControl.Data;
using WindowsFirewallControl.Utils;

namespace WindowsFirewallControl.Views {
	public partial class ProxyDialog : DialogBase {
		public ProxyDialog(ProxyData proxyInfo) {
			m_ProxyInfo = proxyInfo;
			m_Address = m_ProxyInfo.Address;
			m_Username = m_ProxyInfo.Username;
			m_Password = m_ProxyInfo.Password;
			InitializeComponent();
		}

		/// <summary>
		/// Return confirms and Escape cancels through the same path the command uses.
		/// </summary>
		protected override void OnKeyDown(KeyEventArgs e) {
			if (e.Key == Key.Return)
				ExecuteActionCommand("1");

			if (e.Key == Key.Escape)
				ExecuteActionCommand("0");

			base.OnKeyDown(e);
		}

		#region --
		public ICommand ActionCommand {
			get {
				// The command is created on first access and reused afterwards.
				if (m_ActionCommand == null)
					m_ActionCommand = new RelayCommand<string>(param => this.ExecuteActionCommand(param));

				return m_ActionCommand;
			}
		}
		#endregion

		public string Address {
			get { return m_Address; }
			set {
				m_Address = value;
				OnPropertyChanged("Address");
			}
		}

		public string Password {
			get { return m_Password; }
			set {
				m_Password = value;
				OnPropertyChanged("Password");
			}
		}

		public string Username {
			get { return m_Username; }
			set {
				m_Username = value;
				OnPropertyChanged("Username");
			}
		}

		/// <summary>
		/// Only "1" commits; any other value, including null, is treated as cancel and leaves the
		/// stored values unchanged.
		/// </summary>
		private void ExecuteActionCommand(string parameter) {
			if (parameter == "1") {
				m_ProxyInfo.Address = m_Address;
				m_ProxyInfo.Username = m_Username;
				m_ProxyInfo.Password = m_Password;
				m_ProxyInfo.InUse = true;
			}
			else {
				m_ProxyInfo.InUse = false;
			}

			Close();
		}

		#region --
		private readonly ProxyData m_ProxyInfo;
		private RelayCommand<string> m_ActionCommand;
		private string m_Address;
		private string m_Username;
		private string m_Password;
		#endregion
	}
}
