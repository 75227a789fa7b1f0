/*
 * Shows a log of connections in a DataGrid with four filter combo boxes, and restores and saves
 * its layout and filter choices through RegistryService. The constructor creates the view model
 * and sets the DataContext before the XAML loads. Initialize then restores window placement,
 * column visibility, order, size and freezing, sets the combo indices, and pushes their values
 * into the view model once before hooking the handlers. m_ContextMenuDictionary is shared state:
 * it builds the header menu, tracks which columns are shown, and is written back when the window
 * closes. Closing unhooks the handlers, saves everything and cancels the proxy task.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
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
    public partial class ConnectionsPanel : IConnectionsPanelView
    {
        #region Non-public members

        /// <summary>
        /// Built on the first read of HeaderContextMenu and reused after that.
        /// </summary>
        private ContextMenu m_HeaderContextMenu;
        /// <summary>
        /// Keys are translated menu captions and values are '1' (checked or visible) or '0'. The
        /// header menu is built by enumerating these keys. Add throws on a duplicate key, so two
        /// captions that translate to the same text would fail here.
        /// </summary>
        private readonly Dictionary<string, char> m_ContextMenuDictionary = new Dictionary<string, char>();

        private void Initialize()
        {
            WindowPlacement.RestorePosition(this, RegValue.PlacementConnectionsPanel);

            // Each of the twelve characters is one column flag, and the default shows all columns.
            // A saved string of any other length is dropped, so an eleven-character value falls
            // back to all '1'.
            var columnsVisibility = RegistryService.GetValue(RegValue.LogColumnsVisibility, "111111111111");
            if (columnsVisibility.Length != 12)
                columnsVisibility = "111111111111";

            // The first three entries are commands, not columns, so they start at '0' and use no
            // character of the saved string. Columns 0 to 11 of the string map, in order, to the
            // entries from time onward.
            m_ContextMenuDictionary.Add(TranslationService.GetValue("791"), '0'); // group by
            m_ContextMenuDictionary.Add(TranslationService.GetValue("795"), '0'); // reset grouping
            m_ContextMenuDictionary.Add(TranslationService.GetValue("642"), '0'); // fix columns
            m_ContextMenuDictionary.Add(TranslationService.GetValue("715"), columnsVisibility[0]); //time
            m_ContextMenuDictionary.Add(TranslationService.GetValue("700"), columnsVisibility[1]); // process
            m_ContextMenuDictionary.Add(TranslationService.GetValue("701"), columnsVisibility[2]); // user
            m_ContextMenuDictionary.Add(TranslationService.GetValue("703"), columnsVisibility[3]); // service
            m_ContextMenuDictionary.Add(TranslationService.GetValue("706"), columnsVisibility[4]); // port
            m_ContextMenuDictionary.Add(TranslationService.GetValue("707"), columnsVisibility[5]); // direction
            m_ContextMenuDictionary.Add(TranslationService.GetValue("851"), columnsVisibility[6]); // remote ip
            m_ContextMenuDictionary.Add(TranslationService.GetValue("850"), columnsVisibility[7]); // local ip
            m_ContextMenuDictionary.Add(TranslationService.GetValue("853"), columnsVisibility[8]); // destination port
            m_ContextMenuDictionary.Add(TranslationService.GetValue("852"), columnsVisibility[9]); // source port
            m_ContextMenuDictionary.Add(TranslationService.GetValue("712"), columnsVisibility[10]); // application
            m_ContextMenuDictionary.Add(TranslationService.GetValue("713"), columnsVisibility[11]); // package sid

            if (RegistryService.GetValue(RegValue.LogColumnsFreeze, false))
            {
                // One frozen column keeps the first column in place while scrolling horizontally;
                // the matching menu flag is set so the entry shows as checked.
                DataGrid.FrozenColumnCount = 1;
                m_ContextMenuDictionary[TranslationService.GetValue("642")] = '1';
            }

            // Runs only after every flag is final, including the freeze flag above.
            UiServices.RestoreColumnsVisibilityOnDataGrid(DataGrid, m_ContextMenuDictionary);
            UiServices.RestoreColumnsOrderOnDataGrid(DataGrid, RegistryService.GetValue(RegValue.LogColumnsOrder, string.Empty));
            UiServices.RestoreColumnsSizeOnDataGrid(DataGrid, RegistryService.GetValue(RegValue.LogColumnsSize, string.Empty));

            // The indices are set before the handlers are attached, so no SelectionChanged reaches
            // ComboBoxSelectionChanged; the direct call below pushes all four values at once. The
            // registry names used for each box must match those written in OnClosing.
            ConnectionsBox.SelectedIndex = RegistryService.GetValue(RegValue.LogConnections, 0);
            DirectionBox.SelectedIndex = RegistryService.GetValue(RegValue.LogDirection, 0);
            EntriesBox.SelectedIndex = RegistryService.GetValue(RegValue.LogDays, 0);
            KindBox.SelectedIndex = RegistryService.GetValue(RegValue.LogEntries, 0);
            ComboBoxSelectionChanged(null, null);

            ConnectionsBox.SelectionChanged += ComboBoxSelectionChanged;
            DirectionBox.SelectionChanged += ComboBoxSelectionChanged;
            EntriesBox.SelectionChanged += ComboBoxSelectionChanged;
            KindBox.SelectionChanged += ComboBoxSelectionChanged;
            DataGrid.SelectionChanged += DataGridSelectionChanged;
            DataGrid.PreviewMouseDoubleClick += DataGridPreviewDoubleClick;
            DataGrid.PreviewKeyDown += DataGridOnPreviewKeyDown;
            DataGrid.MouseLeftButtonDown += DataGridMouseLeftButtonDown;
            // Attaches the lazily built menu, which creates it here for the first time.
            ActiveHeaderContextMenu.ContextMenu = HeaderContextMenu;
        }

        private void ActiveHeaderContextMenuClick(object sender, RoutedEventArgs e)
        {
            // Opens the menu on a normal click, not only on a right click.
            ActiveHeaderContextMenu.ContextMenu.IsOpen = true;
        }

        private void DataGridSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Replaces the whole selection list each time and keeps only RuleData items.
            ViewModel.SelectedItems = DataGrid.SelectedItems.OfType<RuleData>().ToList();
        }

        private void DataGridPreviewDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // Ignores double-clicks that do not land on a cell, such as on a header or an empty
            // area.
            if (!UiServices.IsDoubleClickOnDataGridCell(e.OriginalSource as DependencyObject))
                return;

            if (DataGrid.SelectedItems.Count > 0)
                ViewModel.ExecuteCustomizeRuleCommand();
        }

        private void DataGridOnPreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Return is marked handled even when customizing is not allowed, so the grid's own
            // Enter handling never runs.
            if (e.Key != Key.Return)
                return;

            e.Handled = true;

            if (ViewModel.CanCustomize)
                ViewModel.ExecuteCustomizeRuleCommand();
        }

        private void DataGridMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // clear selection if clicking on empty space
            if (e.OriginalSource is FrameworkElement frameworkElement)
            {
                // An element whose DataContext is a RuleData belongs to a row, so the selection is
                // kept. Any other FrameworkElement, such as the empty grid area, clears it.
                if (frameworkElement.DataContext is RuleData)
                    return;

                DataGrid.UnselectAll();
            }
        }

        private void RowContextMenuOpened(object sender, RoutedEventArgs e)
        {
            ((ContextMenu)sender).DataContext = ViewModel;
        }

        private void ColumnHeaderContextMenuOpened(object sender, RoutedEventArgs e)
        {
            if (!(sender is ContextMenu contextMenu))
                return;

            // Only checks entries whose flag is '1' and never unchecks any. Every top-level
            // MenuItem comes from a dictionary key, and OfType skips the separators, so the lookup
            // always finds its key.
            foreach (var menuItem in contextMenu.Items.OfType<MenuItem>().Where(menuItem => m_ContextMenuDictionary[menuItem.Header.ToString()] == '1'))
            {
                menuItem.IsChecked = true;
            }
        }

        private void ColumnHeaderClick(object sender, RoutedEventArgs e)
        {
            if (!(sender is MenuItem menuItem))
                return;

            // The freeze entry toggles its own check mark by hand and saves the new state at once.
            if (menuItem.Header.ToString().Equals(TranslationService.GetValue("642"))) // freeze columns
            {
                if (menuItem.IsChecked)
                {
                    menuItem.IsChecked = false;
                    DataGrid.FrozenColumnCount = 0;
                    RegistryService.SetValue(RegValue.LogColumnsFreeze, false);
                }
                else
                {
                    menuItem.IsChecked = true;
                    DataGrid.FrozenColumnCount = 1;
                    RegistryService.SetValue(RegValue.LogColumnsFreeze, true);
                }
            }
            else
            {
                // Every other entry goes through UiServices, which works with the shared
                // dictionary and the grid column. Reset grouping also clears the grouping by
                // passing an empty key.
                UiServices.SetVisibilityOnDataGridColumn(DataGrid, m_ContextMenuDictionary, menuItem);
                if (menuItem.Header.ToString().Equals(TranslationService.GetValue("795"))) // reset grouping
                    ViewModel.ExecuteGroupByCommand(string.Empty);
            }
        }

        private void GroupByClick(object sender, RoutedEventArgs e)
        {
            if (!(sender is MenuItem menuItem))
                return;

            // Tag holds the translation key of the column to group by, set when the menu is built.
            ViewModel.ExecuteGroupByCommand((string)menuItem.Tag);
        }

        private void ComboBoxSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Each box index maps to a fixed view model value. Any index outside the listed cases,
            // such as -1 when nothing is selected, leaves that property unchanged. In EntriesBox,
            // index 2 sends int.MaxValue as the entry count.
            switch (ConnectionsBox.SelectedIndex)
            {
                case 0:
                    ViewModel.LogConnections = 5157;
                    break;
                case 1:
                    ViewModel.LogConnections = 5156;
                    break;
            }

            switch (DirectionBox.SelectedIndex)
            {
                case 0:
                    ViewModel.LogDirection = 0;
                    break;
                case 1:
                    ViewModel.LogDirection = 1;
                    break;
                case 2:
                    ViewModel.LogDirection = 2;
                    break;
            }

            switch (EntriesBox.SelectedIndex)
            {
                case 0:
                    ViewModel.LogEntries = 100;
                    break;
                case 1:
                    ViewModel.LogEntries = 500;
                    break;
                case 2:
                    ViewModel.LogEntries = int.MaxValue;
                    break;
            }

            switch (KindBox.SelectedIndex)
            {
                case 0:
                    ViewModel.LogKind = 0;
                    break;
                case 1:
                    ViewModel.LogKind = 1;
                    break;
            }
        }

        #endregion

        #region Constructors

        public ConnectionsPanel()
        {
            // The view model gets this view and becomes the DataContext before
            // InitializeComponent, so the XAML bindings find it as they load.
            ViewModel = new ConnectionsPanelViewModel { View = this };
            DataContext = ViewModel;
            InitializeComponent();
            Initialize();
            Title = App.ApplicationName + " - " + TranslationService.GetValue("721");

            // Without AutoLoad the grid stays empty until F5 or Ctrl+R.
            if (ViewModel.AutoLoad)
                ViewModel.Refresh();
        }

        #endregion

        #region Overrides

        protected override void OnKeyDown(KeyEventArgs e)
        {
            // Escape starts closing but the method still runs on to the base call.
            if (e.Key == Key.Escape)
                Close();

            if (e.Key == Key.F5)
                ViewModel.Refresh();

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
                    // Ctrl+Tab opens the rules panel and returns before the base call, so the key
                    // does not also move focus.
                    case Key.Tab:
                        Manager.Instance.ViewManager.OpenRulesPanel();
                        e.Handled = true;
                        return;
                }
            }

            if (e.Key == Key.F1)
                Manager.Instance.OpenHelpFile(39);

            base.OnKeyDown(e);
        }

        protected override void OnClosing(CancelEventArgs e)
        {
            // Clears the manager's reference to this panel before the state is saved.
            Manager.Instance.ViewManager.ConnectionsPanel = null;

            // Saves the same registry values that Initialize reads, each box index under the name
            // it was restored from.
            RegistryService.SetValue(RegValue.LogColumnsVisibility, UiServices.RetrieveColumnsVisibility(m_ContextMenuDictionary));
            RegistryService.SetValue(RegValue.LogColumnsOrder, UiServices.RetrieveColumnsOrder(DataGrid));
            RegistryService.SetValue(RegValue.LogColumnsSize, UiServices.RetrieveColumnsSize(DataGrid));
            RegistryService.SetValue(RegValue.LogConnections, ConnectionsBox.SelectedIndex);
            RegistryService.SetValue(RegValue.LogDirection, DirectionBox.SelectedIndex);
            RegistryService.SetValue(RegValue.LogDays, EntriesBox.SelectedIndex);
            RegistryService.SetValue(RegValue.LogEntries, KindBox.SelectedIndex);

            // save window position
            WindowPlacement.SavePosition(this, RegValue.PlacementConnectionsPanel);

            // Detaches every handler that Initialize attached.
            ConnectionsBox.SelectionChanged -= ComboBoxSelectionChanged;
            DirectionBox.SelectionChanged -= ComboBoxSelectionChanged;
            EntriesBox.SelectionChanged -= ComboBoxSelectionChanged;
            KindBox.SelectionChanged -= ComboBoxSelectionChanged;
            DataGrid.SelectionChanged -= DataGridSelectionChanged;
            DataGrid.PreviewMouseDoubleClick -= DataGridPreviewDoubleClick;
            DataGrid.PreviewKeyDown -= DataGridOnPreviewKeyDown;
            DataGrid.MouseLeftButtonDown -= DataGridMouseLeftButtonDown;

            // Disposes any pending deferred action and cancels the proxy client's running task.
            ViewModel.DeferredAction?.Dispose();
            Manager.Instance.ProxyClient.CancelTask();
        }

        #endregion

        #region IConnectionsPanelView

        public ContextMenu HeaderContextMenu
        {
            get
            {
                // The menu holds one item per dictionary key, with a separator after the freeze
                // and group-by items. Time is disabled, so that column cannot be hidden. Group by
                // gets a submenu instead of a click handler.
                if (m_HeaderContextMenu == null)
                {
                    m_HeaderContextMenu = new ContextMenu();

                    foreach (var menuDescriptor in m_ContextMenuDictionary.Keys)
                    {
                        var menuItem = new MenuItem { Header = menuDescriptor };

                        m_HeaderContextMenu.Items.Add(menuItem);

                        if (menuDescriptor == TranslationService.GetValue("642") || menuDescriptor == TranslationService.GetValue("791")) // freeze columns / group by
                        {
                            m_HeaderContextMenu.Items.Add(new Separator());
                        }

                        if (menuDescriptor == TranslationService.GetValue("715")) // time
                        {
                            menuItem.IsEnabled = false;
                        }

                        if (menuDescriptor == TranslationService.GetValue("791")) // group by
                        {
                            // Translation keys of the columns that can be grouped. Each one
                            // becomes a submenu item whose Tag carries the key.
                            var groupByList = new List<string> { "700", "701", "703", "850", "851", "852", "853", "712", "713" };

                            foreach (var groupBy in groupByList)
                            {
                                var menuItemGroupBy = new MenuItem { Header = TranslationService.GetValue(groupBy), Tag = groupBy };
                                menuItemGroupBy.Click += GroupByClick;
                                menuItem.Items.Add(menuItemGroupBy);
                            }

                            // Skips ColumnHeaderClick, so clicking the group-by parent does
                            // nothing by itself.
                            continue;
                        }

                        menuItem.Click += ColumnHeaderClick;
                    }

                    // Syncs the check marks with the dictionary each time the menu opens.
                    m_HeaderContextMenu.Opened += ColumnHeaderContextMenuOpened;
                }

                return m_HeaderContextMenu;
            }
        }

        public void CopyToClipboard()
        {
            // Collects the binding paths of the visible columns from the selected cells. A
            // repeated path means the next row has begun, so the loop stops there.
            var propertyNames = new List<string>();

            foreach (var cellInfo in DataGrid.SelectedCells)
            {
                if (cellInfo.Column.Visibility != Visibility.Visible)
                    continue;

                var path = ((Binding)cellInfo.Column.ClipboardContentBinding).Path.Path;
                if (propertyNames.Contains(path))
                    break;

                propertyNames.Add(path);
            }

            var text = string.Empty;
            var values = new List<object>();

            // Each selected RuleData becomes one line of its property values, found by name
            // through reflection in column order and joined by " | ". For columns Process and Port
            // and two rows, this gives "a | 80", a newline, then "b | 443".
            foreach (var ruleData in DataGrid.SelectedItems.OfType<RuleData>())
            {
                values.Clear();

                var properties = ruleData.GetType().GetProperties();
                foreach (var propertyName in propertyNames)
                {
                    foreach (var propertyInfo in properties)
                    {
                        if (propertyName == propertyInfo.Name)
                            values.Add(propertyInfo.GetValue(ruleData, null));
                    }
                }

                text = $"{text}{string.Join(" | ", values)}{Environment.NewLine}";
            }

            // TrimEnd drops the newline after the last row.
            Clipboard.SetText(text.TrimEnd());
        }

        public void UpdateView()
        {
            // Re-reads the grid's items without replacing the source collection.
            DataGrid.Items.Refresh();
        }

        public DataGrid DataGridContainer => DataGrid;

        public IConnectionsPanelViewModel ViewModel { get; }

        #endregion
    }
}
