/*
 * Ties the rules tab to the manager's Direction and Location. The constructor sets one of three
 * direction flags and up to three location checkboxes from the manager, and each setter writes the
 * user's choice back. GetCurrentLocation folds the three location flags into one RuleLocation
 * value. The location setters refuse any change while their checkbox is the only one checked, so
 * at least one location stays selected. ActionCommand picks the policy import, export, restore or
 * recommended-rule restore by its string parameter.
 */
namespace WindowsFirewallControl.ViewModels.MainPanel
{
	using System.Windows;
	using System.Windows.Input;

	using WindowsFirewallControl.Common;
	using WindowsFirewallControl.Enums;
	using WindowsFirewallControl.Interfaces;
	using WindowsFirewallControl.Services;
	using WindowsFirewallControl.Views;

	internal class TabRulesViewModel : BaseViewModel, ITabViewModel
	{
		private bool m_IsOutbound = false;
		private bool m_IsInbound = false;
		private bool m_IsBothWays = false;

		private bool m_IsDomain;
		private bool m_IsPrivate;
		private bool m_IsPublic;

		private RelayCommand<string> m_ActionCommand;

		public ICommand HelpCommand { get; } =
			new RelayCommand(() => Manager.Instance.OpenHelpFile(23));

		internal TabRulesViewModel()
		{
			IsAvailable = Manager.Instance.IsAvailable;
			IsAdmin = Manager.Instance.IsAdmin;
			// Only the flag that matches the manager's direction is set; the other two stay false.
			switch (Manager.Instance.Direction)
			{
				case RuleDirection.Out:
					m_IsOutbound = true;
					break;
				case RuleDirection.In:
					m_IsInbound = true;
					break;
				case RuleDirection.BothWays:
					m_IsBothWays = true;
					break;
			}

			// Each case sets just the flags it names. For example, DomainPublic sets Domain and
			// Public and leaves Private false.
			switch (Manager.Instance.Location)
			{
				case RuleLocation.All:
					m_IsDomain = true;
					m_IsPrivate = true;
					m_IsPublic = true;
					break;
				case RuleLocation.Domain:
					m_IsDomain = true;
					break;
				case RuleLocation.Private:
					m_IsPrivate = true;
					break;
				case RuleLocation.DomainPrivate:
					m_IsDomain = true;
					m_IsPrivate = true;
					break;
				case RuleLocation.Public:
					m_IsPublic = true;
					break;
				case RuleLocation.DomainPublic:
					m_IsDomain = true;
					m_IsPublic = true;
					break;
				case RuleLocation.PrivatePublic:
					m_IsPrivate = true;
					m_IsPublic = true;
					break;
			}
		}

		public bool IsOutbound
		{
			get => m_IsOutbound;

			set
			{
				// Setting false only clears the field. No direction is written and no change is
				// raised, so the direction changes only when another flag is set to true.
				if (m_IsOutbound == value)
				{
					return;
				}

				m_IsOutbound = value;
				if (m_IsOutbound)
				{
					Manager.Instance.Direction = RuleDirection.Out;
				}
			}
		}

		public bool IsInbound
		{
			get => m_IsInbound;

			set
			{
				if (m_IsInbound == value)
				{
					return;
				}

				m_IsInbound = value;
				if (m_IsInbound)
				{
					Manager.Instance.Direction = RuleDirection.In;
				}
			}
		}

		public bool IsBothWays
		{
			get => m_IsBothWays;

			set
			{
				if (m_IsBothWays == value)
				{
					return;
				}

				m_IsBothWays = value;
				if (m_IsBothWays)
				{
					Manager.Instance.Direction = RuleDirection.BothWays;
				}
			}
		}

		public bool IsDomain
		{
			get => m_IsDomain;
			set
			{
				// While Domain is the only location checked, any set is ignored. For example,
				// unchecking Domain from Domain-only leaves the field true and the Location
				// unchanged.
				if (m_IsDomain && !m_IsPrivate && !m_IsPublic)
				{
					return;
				}

				m_IsDomain = value;
				Manager.Instance.Location = GetCurrentLocation();
			}
		}

		public bool IsPrivate
		{
			get => m_IsPrivate;
			set
			{
				// The same guard as IsDomain: while Private is the only location checked, the set
				// is ignored.
				if (!m_IsDomain && m_IsPrivate && !m_IsPublic)
				{
					return;
				}

				m_IsPrivate = value;
				Manager.Instance.Location = GetCurrentLocation();
			}
		}

		public bool IsPublic
		{
			get => m_IsPublic;
			set
			{
				// While Public is the only location checked, the set is ignored.
				if (!m_IsDomain && !m_IsPrivate && m_IsPublic)
				{
					return;
				}

				m_IsPublic = value;
				Manager.Instance.Location = GetCurrentLocation();
			}
		}

		/// <summary>
		/// The command is created on first read and cached in m_ActionCommand, so later reads
		/// return the same instance.
		/// </summary>
		public ICommand ActionCommand => m_ActionCommand
			?? (m_ActionCommand = new RelayCommand<string>(ExecuteActionCommand));

		private RuleLocation GetCurrentLocation()
		{
			// All is also the fallback. Any combination that matches no branch, such as all three
			// flags false, returns All.
			var location = RuleLocation.All;
			if (m_IsDomain && m_IsPrivate && m_IsPublic)
			{
				location = RuleLocation.All;
			}
			else if (m_IsDomain && !m_IsPrivate && !m_IsPublic)
			{
				location = RuleLocation.Domain;
			}
			else if (!m_IsDomain && m_IsPrivate && !m_IsPublic)
			{
				location = RuleLocation.Private;
			}
			else if (m_IsDomain && m_IsPrivate && !m_IsPublic)
			{
				location = RuleLocation.DomainPrivate;
			}
			else if (!m_IsDomain && !m_IsPrivate && m_IsPublic)
			{
				location = RuleLocation.Public;
			}
			else if (m_IsDomain && !m_IsPrivate && m_IsPublic)
			{
				location = RuleLocation.DomainPublic;
			}
			else if (!m_IsDomain && m_IsPrivate && m_IsPublic)
			{
				location = RuleLocation.PrivatePublic;
			}

			return location;
		}

		/// <summary>
		/// The parameters "1", "2" and "3" choose their named actions. Any other string, null
		/// included, falls to the default branch.
		/// </summary>
		private async void ExecuteActionCommand(string parameter)
		{
			// If MainPanel is not null and is some other type, this cast throws an
			// InvalidCastException.
			var ownerWindow = (MainPanel)Manager.Instance.ViewManager.MainPanel;
			switch (parameter)
			{
				// Import Policy
				case "1":
					await Manager.Instance.ImportPolicy(ownerWindow);
					break;

				// Export Policy
				case "2":
					await PolicyServices.ExportRules(null, true);
					break;

				// Restore Policy
				case "3":
					Manager.Instance.RestorePolicy(ownerWindow);
					break;

				// Restore Recommended Rules
				default:
					Manager.Instance.RestoreRecommendedRules(ownerWindow);
					break;
			}
		}
	}
}
