/*
 * Keeps the profile tab in step with the shared manager. Four flags mirror
 * Manager.Instance.Profile, and setting any of them to true writes that profile back to the
 * manager. The constructor reads availability, admin rights and the current profile, then loads
 * the restore settings through ProxyClient. The restore setters write through ProxyClientElevated.
 * GetProfile copies the manager's profile into the flags again and refreshes every binding.
 */
namespace WindowsFirewallControl.ViewModels.MainPanel
{
	using System;
	using System.Windows;
	using System.Windows.Input;

	using WindowsFirewallControl.Common;
	using WindowsFirewallControl.Enums;
	using WindowsFirewallControl.Interfaces;
	using WindowsFirewallControl.Services;
	using WindowsFirewallControl.Views;

	internal class TabProfilesViewModel : BaseViewModel, ITabViewModel
	{
		private bool m_IsHigh = false;
		private bool m_IsMedium = false;
		private bool m_IsLow = false;
		private bool m_IsDisabled = false;

		private bool _isRestoreActive;
		private int  m_RestoreProfile;
		private int _restoreTimeout;

		public ICommand HelpCommand { get; } =
			new RelayCommand(() => Manager.Instance.OpenHelpFile(14));

		internal TabProfilesViewModel()
		{
			IsAvailable = Manager.Instance.IsAvailable;
			IsAdmin = Manager.Instance.IsAdmin;
			GetProfile();

			_isRestoreActive = Manager.Instance.ProxyClient.GetRestoreProfileEnabled();
			_restoreTimeout = Manager.Instance.ProxyClient.GetRestoreProfileTimeout();

			// Turns the stored restore profile into a list index: High gives 0 and Medium gives 1.
			// Any other profile leaves the index at its default of 0.
			switch (Manager.Instance.ProxyClient.GetRestoreProfile())
			{
				case Profile.High:
					m_RestoreProfile = 0;
					break;
				case Profile.Medium:
					m_RestoreProfile = 1;
					break;
			}
		}

		public bool IsHigh
		{
			get => m_IsHigh;
			// Setting false only stores the flag. The manager is changed only when a flag becomes
			// true, and no change notification is raised.
			set
			{
				m_IsHigh = value;
				if (m_IsHigh)
				{
					Manager.Instance.Profile = Profile.High;
				}
			}
		}

		public bool IsMedium
		{
			get => m_IsMedium;
			set
			{
				m_IsMedium = value;
				if (m_IsMedium)
				{
					Manager.Instance.Profile = Profile.Medium;
				}
			}
		}

		public bool IsLow
		{
			get => m_IsLow;
			set
			{
				m_IsLow = value;
				if (m_IsLow)
				{
					Manager.Instance.Profile = Profile.Low;
				}
			}
		}

		public bool IsDisabled
		{
			get => m_IsDisabled;

			set
			{
				// Once the registry says the user has confirmed, disabling takes effect at once.
				// Until then, turning the flag on shows the confirmation dialog and turning it off
				// just clears the field.
				if (RegistryService.GetValue(RegValue.UserConfirmProfile, false))
				{
					m_IsDisabled = value;
					if (m_IsDisabled)
					{
						Manager.Instance.Profile = Profile.Disabled;
					}
				}
				else if (value)
				{
					// Asked only when switching off, until the user chooses not to be asked again.
					var dialog = new ActionDialogConfirmation(RegValue.UserConfirmProfile)
					{
						WindowStartupLocation = WindowStartupLocation.CenterOwner,
						Owner = (Window)Manager.Instance.ViewManager.MainPanel,
					};
					dialog.ShowDialog();
					// If the dialog is declined, both the flag and the manager's profile stay as
					// they were.
					if (dialog.Action)
					{
						m_IsDisabled = true;
						if (m_IsDisabled)
						{
							Manager.Instance.Profile = Profile.Disabled;
						}
					}
				}
				else
				{
					m_IsDisabled = false;
				}
			}
		}

		public bool IsRestoreActive
		{
			get => _isRestoreActive;
			set
			{
				// The equality guard skips the elevated call and the change event when the value
				// is unchanged.
				if (_isRestoreActive == value)
				{
					return;
				}

				_isRestoreActive = value;
				Manager.Instance.ProxyClientElevated.SetRestoreProfileEnabled(_isRestoreActive);
				OnPropertyChanged(nameof(IsRestoreActive));
			}
		}

		public int RestoreProfile
		{
			get => m_RestoreProfile;
			set
			{
				// This setter has no equality guard, so every set calls the elevated proxy. Index
				// 0 stores High and any other index stores Medium, so 1 and 5 both give Medium.
				m_RestoreProfile = value;
				Manager.Instance.ProxyClientElevated.SetRestoreProfile(m_RestoreProfile == 0
					? Profile.High
					: Profile.Medium);
				OnPropertyChanged(nameof(RestoreProfile));
			}
		}

		public int RestoreTimeout
		{
			get => _restoreTimeout;
			set
			{
				if (_restoreTimeout == value)
				{
					return;
				}

				_restoreTimeout = value;
				Manager.Instance.ProxyClientElevated.SetRestoreProfileTimeout(_restoreTimeout);
				OnPropertyChanged(nameof(RestoreTimeout));
			}
		}

		internal void GetProfile()
		{
			// A profile that matches no case leaves all four flags unchanged.
			switch (Manager.Instance.Profile)
			{
				case Profile.High:
					m_IsHigh = true;
					m_IsMedium = false;
					m_IsLow = false;
					m_IsDisabled = false;
					break;

				case Profile.Medium:
					m_IsHigh = false;
					m_IsMedium = true;
					m_IsLow = false;
					m_IsDisabled = false;
					break;

				case Profile.Low:
					m_IsHigh = false;
					m_IsMedium = false;
					m_IsLow = true;
					m_IsDisabled = false;
					break;
				case Profile.Disabled:
					m_IsHigh = false;
					m_IsMedium = false;
					m_IsLow = false;
					m_IsDisabled = true;
					break;
			}

			// An empty property name tells bindings that every property changed. This is needed
			// because the fields above were written directly, without going through the setters.
			OnPropertyChanged(string.Empty);
		}
	}
}
