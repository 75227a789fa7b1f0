/*
 * Connects the rules window to RulesPanelViewModel by turning the display and filter boxes, grid
 * selection, double-clicks, keys and context menus into view model properties and calls. The
 * constructor builds the view model, points it back at this window and makes it the DataContext.
 * It then loads the markup, restores the saved placement, hooks the handlers and does the first
 * Refresh. Closing undoes that setup: it drops the manager's reference, saves the placement and
 * disposes any pending deferred action.
 */
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using WindowsFirewallControl.Data;
using WindowsFirewallControl.Enums;
using WindowsFirewallControl.Interfaces;
using WindowsFirewallControl.Services;
using WindowsFirewallControl.Utils;
using WindowsFirewallControl.ViewModels;

namespace WindowsFirewallControl.Views
{
    internal partial class RulesPanel : IRulesPanelView
    {
        #region Non-public members

        /// <summary>
        /// Both boxes share this handler, and it copies both indexes whichever one changed, so each
        /// reload sees the current pair.
        /// </summary>
        private void DisplayOrFilterSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The view model reads both choices when it loads the rules.
            ViewModel.Display = DisplayBox.SelectedIndex;
            ViewModel.Filter = FilterBox.SelectedIndex;
            ViewModel.Refresh();
        }

        private void DataGridSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The view model gets a new list on every change, and OfType drops any selected item
            // that is not a RuleData.
            ViewModel.SelectedItems = DataGrid.SelectedItems.OfType<RuleData>().ToList();
        }

        private void DataGridPreviewDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // The preview event fires for a double-click anywhere inside the grid. Only the ones
            // the helper places on a cell go on, and the rest are left unhandled.
            if (!UiServices.IsDoubleClickOnDataGridCell(e.OriginalSource as DependencyObject))
                return;

            if (ViewModel.CanModifyRule)
                ViewModel.ModifyRule();
        }

        private void DataGridPreviewKeyDown(object sender, KeyEventArgs e)
        {
            switch (e.Key)
            {
                case Key.Return:
                    // Return is marked handled even when no rule can be modified, so the grid
                    // never runs its own handling of the key.
                    e.Handled = true;

                    if (ViewModel.CanModifyRule)
                        ViewModel.ModifyRule();
                    break;

                case Key.Delete:
                    e.Handled = true;

                    // Unlike Return, Delete also needs IsAvailable. It too is always marked
                    // handled, so the grid never acts on the key itself.
                    if (ViewModel.IsAvailable && ViewModel.CanDeleteRule)
                        ViewModel.DeleteRule();
                    break;
            }
        }

        private void DataGridContextMenuOpening(object sender, ContextMenuEventArgs e)
        {
            // Every item of the row menu works on the selection, so it stays closed without one.
            if (DataGrid.SelectedItems.Count == 0)
                e.Handled = true;
        }

        /// <summary>
        /// A context menu sits outside the window's visual tree and does not inherit its
        /// DataContext, so the view model is set on it each time it opens for its bindings to
        /// resolve.
        /// </summary>
        private void RowContextMenuOpened(object sender, RoutedEventArgs e)
        {
            ((ContextMenu)sender).DataContext = ViewModel;

            // "Add to group" lists the current groups; the leading null entry (no group) is sent
            // as an empty group name.
            GroupMenuItem.Items.Clear();

            foreach (var group in ViewModel.Groups)
            {
                GroupMenuItem.Items.Add(new MenuItem
                {
                    Header = group ?? TranslationService.GetValue("053"),
                    Command = ViewModel.GroupCommand,
                    CommandParameter = group ?? string.Empty
                });
            }
        }

        private void GroupByClick(object sender, RoutedEventArgs e)
        {
            // The clicked item's Tag carries the grouping id that is handed to the view model.
            ViewModel.ExecuteGroupByCommand((string)((MenuItem)sender).Tag);
        }

        private void ResetSortingAndGroupingClick(object sender, RoutedEventArgs e)
        {
            // A sort on a converted column (GridSortingBehavior) is a CustomSort, which clearing
            // the sort descriptions leaves in place.
            if (CollectionViewSource.GetDefaultView(ViewModel.RuleItems) is ListCollectionView view)
                view.CustomSort = null;

            // This only clears the arrows in the column headers. The sort itself lives in the
            // collection view.
            foreach (var column in DataGrid.Columns)
                column.SortDirection = null;

            // An empty id removes the grouping and clears the sort descriptions.
            ViewModel.ExecuteGroupByCommand(string.Empty);
        }

        #endregion

        #region Constructors

        public RulesPanel()
        {
            // The view model is created and made the DataContext before InitializeComponent, so
            // bindings set up while the markup loads can find it. View = this lets it call back
            // through IRulesPanelView.
            ViewModel = new RulesPanelViewModel { View = this };
            DataContext = ViewModel;
            InitializeComponent();
            WindowPlacement.RestorePosition(this, RegValue.PlacementRulesPanel);
            Title = App.ApplicationName + " - " + TranslationService.GetValue("006");

            // The handlers are attached after InitializeComponent, once the named elements exist.
            // Selections made while the markup loads therefore reach no handler, and the Refresh
            // below does the first load.
            DisplayBox.SelectionChanged += DisplayOrFilterSelectionChanged;
            FilterBox.SelectionChanged += DisplayOrFilterSelectionChanged;
            DataGrid.SelectionChanged += DataGridSelectionChanged;
            DataGrid.PreviewMouseDoubleClick += DataGridPreviewDoubleClick;
            DataGrid.PreviewKeyDown += DataGridPreviewKeyDown;
            DataGrid.ContextMenuOpening += DataGridContextMenuOpening;

            ViewModel.Refresh();
        }

        #endregion

        #region Overrides

        protected override void OnKeyDown(KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
                Close();

            if (e.Key == Key.F5)
                ViewModel.Refresh();

            // Modifiers must equal Control exactly, so Ctrl+Shift+F or Ctrl+Alt+R match nothing
            // here.
            if (e.KeyboardDevice.Modifiers == ModifierKeys.Control)
            {
                switch (e.Key)
                {
                    case Key.F:
                        SearchBox.Focus();
                        break;
                    case Key.R:
                        ViewModel.Refresh();
                        break;
                    // Ctrl+Tab is marked handled and returns early, which skips the F1 check and
                    // base.OnKeyDown.
                    case Key.Tab:
                        ViewModel.OpenConnectionsPanelCommand.Execute(null);
                        e.Handled = true;
                        return;
                }
            }

            if (e.Key == Key.F1)
                ViewModel.HelpCommand.Execute(null);

            base.OnKeyDown(e);
        }

        protected override void OnClosing(CancelEventArgs e)
        {
            // The reference is dropped before base.OnClosing, so it is already gone even if a
            // Closing handler cancels the close.
            Manager.Instance.ViewManager.RulesPanel = null;

            // save window position
            WindowPlacement.SavePosition(this, RegValue.PlacementRulesPanel);

            ViewModel.DeferredAction?.Dispose();

            base.OnClosing(e);
        }

        #endregion

        #region IRulesPanelView

        /// <summary>
        /// Mode 1 (Refresh(true)) brings the panel into view: restored if minimized and activated.
        /// </summary>
        public void UpdateView(int mode)
        {
            // Any mode other than 1 does nothing.
            switch (mode)
            {
                case 1:
                    if (WindowState == WindowState.Minimized)
                        WindowState = WindowState.Normal;

                    Activate();
                    break;
            }
        }

        public DataGrid DataGridContainer => DataGrid;

        public RulesPanelViewModel ViewModel { get; }

        #endregion
    }
}
