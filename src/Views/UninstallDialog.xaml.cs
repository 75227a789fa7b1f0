/*
 * Hosts the uninstall flow by swapping the object exposed through SelectedData. It shows the
 * uninstall page when Manager reports availability, a denied page otherwise, and a progress page
 * once the action starts. The window is its own DataContext, so bindings resolve against these
 * properties. Closing clears the view manager's reference to this dialog.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using WindowsFirewallControl.Model;
using WindowsFirewallControl.Utils;

namespace WindowsFirewallControl.Views {
	public partial class UninstallDialog : WindowBase {
		public UninstallDialog() {
			this.DataContext = this;
			InitializeComponent();
			if (Manager.Instance.IsAvailable) {
				SelectedData = m_DataUninstall;
			}
			else {
				SelectedData = new DataUninstallDenied();
			}

			Title = App.ApplicationName + " - Setup";
		}

		/// <summary>
		/// After the first render the window stops sizing to content, so swapping pages later keeps
		/// its current size.
		/// </summary>
		protected override void OnContentRendered(EventArgs e) {
			SizeToContent = SizeToContent.Manual;
			base.OnContentRendered(e);
		}
		
		#region --
		public object SelectedData {
			get { return m_SelectedData; }
			set {
				m_SelectedData = value;
				OnPropertyChanged("SelectedData");
			}
		}

		public bool IsIdle {
			get { return m_IsIdle; }
			set {
				m_IsIdle = value;
				OnPropertyChanged("IsIdle");
			}
		}

		public bool IsAvailable {
			get { return Manager.Instance.IsAvailable; }
		}
		#endregion

		protected override void OnKeyUp(KeyEventArgs e) {
			if (e.Key == Key.Escape)
				Close();
		}

		protected override void OnClosing(CancelEventArgs e) {
			Manager.Instance.ViewManager.UninstallDialog = null;
			base.OnClosing(e);
		}

		private void ActionClick(object sender, RoutedEventArgs e) {
			if (Manager.Instance.IsAvailable) {
				// The progress object is shown and handed to the uninstall data before Action
				// runs.
				IsIdle = false;
				SelectedData = m_DataProgress;
				m_DataUninstall.Progress = m_DataProgress;
				m_DataUninstall.Action();
			}
			else {
				// With the manager unavailable, the button only closes the window.
				Close();
			}
		}

		#region --
		private readonly DataUninstall m_DataUninstall = new DataUninstall();
		private readonly DataProgress m_DataProgress = new DataProgress();
		private object m_SelectedData;
		private bool m_IsIdle = true;
		#endregion
	}
}
