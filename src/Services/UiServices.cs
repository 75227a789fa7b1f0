/*
 * Saves and restores a DataGrid's column layout as compact strings, and shows or hides columns
 * from a context menu. Visibility is kept in a dictionary keyed by header text, with '1' for shown
 * and '0' for hidden. SetVisibilityOnDataGridColumn updates that dictionary and
 * RestoreColumnsVisibilityOnDataGrid replays it. Order and widths are stored as apostrophe-joined
 * integers, one per column in Columns order; the Retrieve methods build these strings and the
 * Restore methods read them back. Columns are matched by casting each header to a TextBlock, so
 * these methods expect every header to be one.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Media;

namespace WindowsFirewallControl.Services
{
    public class UiServices
    {
        /// <summary>
        /// This method only hides columns: '0' collapses the matching column and any other value
        /// leaves it unchanged. Keys that match no header text are skipped. A header that is not a
        /// TextBlock throws InvalidCastException.
        /// </summary>
        public static void RestoreColumnsVisibilityOnDataGrid(DataGrid dataGrid,
            Dictionary<string, char> contextMenuDictionary)
        {
            foreach (var item in contextMenuDictionary)
            {
                var column = dataGrid.Columns.FirstOrDefault(x =>
                    ((TextBlock)x.Header).Text == item.Key);

                if (column == null) continue;

                if (item.Value == '0')
                    column.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Reads the string built by RetrieveColumnsOrder; for example "2'0'1" moves column 0 to
        /// display index 2.
        /// </summary>
        public static void RestoreColumnsOrderOnDataGrid(DataGrid dataGrid, string collection)
        {
            if (collection == null) return;

            var collectionSplit = collection.Split('\'');

            // Entries are matched to columns by position, so if the entry count differs from the
            // column count nothing is applied.
            if (collectionSplit.Count() != dataGrid.Columns.Count()) return;

            for (var i = 0; i < collectionSplit.Length; i++)
            {
                // Non-numeric entries are skipped. If the grid rejects an index, for example
                // because it is out of range, the exception is swallowed and that column stays
                // where it is.
                if (!int.TryParse(collectionSplit[i], out var value)) continue;

                try
                {
                    dataGrid.Columns[i].DisplayIndex = value;
                }
                catch
                {
                    // ignored
                }
            }
        }

        /// <summary>
        /// Applies the widths from RetrieveColumnsSize as pixel widths in column order, with the
        /// same count check and skip rules as the order restore.
        /// </summary>
        public static void RestoreColumnsSizeOnDataGrid(DataGrid dataGrid, string collection)
        {
            if (collection == null) return;

            var collectionSplit = collection.Split('\'');

            if (collectionSplit.Count() != dataGrid.Columns.Count()) return;

            for (var i = 0; i < collectionSplit.Length; i++)
            {
                if (!int.TryParse(collectionSplit[i], out var value)) continue;

                try
                {
                    dataGrid.Columns[i].Width = value;
                }
                catch
                {
                    // ignored
                }
            }
        }

        public static void SetVisibilityOnDataGridColumn(DataGrid dataGrid,
            Dictionary<string, char> contextMenuDictionary, MenuItem menuItem)
        {
            // The item whose text equals translation "795" resets sorting instead of toggling a
            // column.
            if (menuItem.Header.ToString().Equals(TranslationService.GetValue("795")))
            {
                RemoveSortAndGroupingOnDataGrid(dataGrid);
                return;
            }

            var column = dataGrid.Columns.FirstOrDefault(x =>
                ((TextBlock)x.Header).Text == menuItem.Header.ToString());

            if (column == null) return;

            // A checked item means the column is shown, so this branch hides it, records '0' and
            // unchecks the item; the else branch does the reverse with '1'. The indexer adds the
            // header to the dictionary if it is missing.
            if (menuItem.IsChecked)
            {
                column.Visibility = Visibility.Collapsed;
                contextMenuDictionary[menuItem.Header.ToString()] = '0';
                menuItem.IsChecked = false;
            }
            else
            {
                column.Visibility = Visibility.Visible;
                contextMenuDictionary[menuItem.Header.ToString()] = '1';
                menuItem.IsChecked = true;
            }
        }

        /// <summary>
        /// Clears sorting, grouping, the filter and every column's sort arrow.
        /// </summary>
        internal static void RemoveSortAndGroupingOnDataGrid(DataGrid dataGrid)
        {
            // Without an items source the grid's own Items collection is the view.
            var dataGridView = CollectionViewSource.GetDefaultView(dataGrid.ItemsSource) ?? dataGrid.Items;

            if (dataGridView != null)
            {
                if ((dataGridView.SortDescriptions.Count > 0) || (dataGridView.GroupDescriptions.Count > 0))
                {
                    dataGridView.SortDescriptions.Clear();
                    dataGridView.GroupDescriptions.Clear();
                    dataGridView.Filter = null;
                    foreach (var dataGridColumn in dataGrid.Columns)
                        dataGridColumn.SortDirection = null;
                }
                else
                {
                    // When there is nothing to clear, an ascending sort on the first column is
                    // added and the method calls itself. The second pass then takes the branch
                    // above and clears that sort and its arrow. This path needs at least one
                    // column.
                    var dataGridColumn = dataGrid.Columns[0];
                    dataGrid.Items.SortDescriptions.Add(new SortDescription(dataGridColumn.SortMemberPath,
                        ListSortDirection.Ascending));
                    dataGridColumn.SortDirection = ListSortDirection.Ascending;
                    RemoveSortAndGroupingOnDataGrid(dataGrid);
                }
            }
            else
            {
                var dataGridColumn = dataGrid.Columns[0];
                dataGrid.Items.SortDescriptions.Add(new SortDescription(dataGridColumn.SortMemberPath,
                    ListSortDirection.Ascending));
                dataGridColumn.SortDirection = ListSortDirection.Ascending;
                RemoveSortAndGroupingOnDataGrid(dataGrid);
            }
        }

        public static string RetrieveColumnsVisibility(Dictionary<string, char> dictionary)
        {
            // Joins the values in dictionary enumeration order and drops the first three
            // characters. For example, values 1,1,1,0,1 give "01". Fewer than three entries throws
            // ArgumentOutOfRangeException.
            return string.Join("", dictionary.Values).Substring(3);
        }

        public static string RetrieveColumnsOrder(DataGrid dataGrid)
        {
            // For example, three columns shown in the order third, first, second give "2'0'1".
            return string.Join("'", dataGrid.Columns.Select(x => x.DisplayIndex));
        }

        public static string RetrieveColumnsSize(DataGrid dataGrid)
        {
            // Math.Round uses banker's rounding, so 120.6 becomes 121 and 120.5 becomes 120.
            return string.Join("'", dataGrid.Columns.Select(x => (int)Math.Round(x.ActualWidth)));
        }

        /// <summary>
        /// Walks up the visual tree from the clicked element until it reaches a cell, a column
        /// header or the root. It returns true only when it stops at a cell.
        /// </summary>
        public static bool IsDoubleClickOnDataGridCell(DependencyObject dependencyObject)
        {
            while ((dependencyObject != null) && (!(dependencyObject is DataGridCell)) &&
                   (!(dependencyObject is DataGridColumnHeader)))
                dependencyObject = VisualTreeHelper.GetParent(dependencyObject);

            if (dependencyObject == null) return false;

            if (!(dependencyObject is DataGridCell)) return false;

            return true;
        }
    }
}
