/*
 * Lets a DataGrid sort text columns by the value their binding converter produces rather than by
 * the raw property. Setting the attached UseBindingToSort hooks the grid's Sorting event.
 * GridSorting then takes over columns whose Binding has a converter: it toggles the direction and
 * installs a ConverterComparer as the CustomSort of the grid's default ListCollectionView. Other
 * columns keep the grid's built-in sort.
 */
#region Using Directives

using System;
using System.Collections;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

#endregion

namespace WindowsFirewallControl.Utils;

public static class GridSortingBehavior
{
    public static readonly DependencyProperty UseBindingToSortProperty =
        DependencyProperty.RegisterAttached(
            "UseBindingToSort",
            typeof(bool),
            typeof(GridSortingBehavior),
            new PropertyMetadata(GridSortPropertyChanged));

    public static void SetUseBindingToSort(DependencyObject element, bool value)
    {
        element.SetValue(UseBindingToSortProperty, value);
    }

    /// <summary>
    /// WPF calls this only when the value actually changes, so setting true twice doesn't subscribe
    /// twice. Elements that aren't a DataGrid are ignored.
    /// </summary>
    private static void GridSortPropertyChanged(DependencyObject elem,
        DependencyPropertyChangedEventArgs e)
    {
        if (elem is DataGrid grid)
        {
            if ((bool)e.NewValue)
            {
                grid.Sorting += GridSorting;
            }
            else
            {
                grid.Sorting -= GridSorting;
            }
        }
    }

    private static void GridSorting(object sender, DataGridSortingEventArgs e)
    {
        if (e.Column is DataGridTextColumn column)
        {
            var grid = (DataGrid)sender;
            IValueConverter converter = null;
            if (column.Binding != null)
            {
                if (column.Binding is Binding binding)
                {
                    if (binding.Converter != null)
                    {
                        converter = binding.Converter;
                    }
                }
            }

            if (converter != null)
            {
                // Marks the event handled so the grid doesn't apply its own sort on top of the
                // custom one.
                e.Handled = true;

                // Unsorted or descending becomes ascending, and ascending becomes descending, so
                // three clicks go ascending, descending, ascending.
                ListSortDirection direction = (column.SortDirection != ListSortDirection.Ascending) ?
                    ListSortDirection.Ascending : ListSortDirection.Descending;

                column.SortDirection = direction;
                // The cast needs ItemsSource to give a ListCollectionView as its default view, as
                // an IList does; any other view type throws here.
                ListCollectionView lcv = (ListCollectionView)CollectionViewSource.GetDefaultView(grid.ItemsSource);
                // A converter is only taken from a Binding, so the column's binding is one here.
                var binding = (Binding)column.Binding;
                lcv.CustomSort = new ConverterComparer(converter, direction, binding.Path?.Path, binding.ConverterParameter);
            }
        }
    }
}

/// <summary>
/// Orders row items by the converted values of the bound property using Comparer.Default, and
/// negates the result for descending order.
/// </summary>
internal class ConverterComparer : IComparer
{
    private readonly IValueConverter m_Converter;
    private readonly ListSortDirection m_Direction;
    private readonly string m_Path;
    private readonly object m_Parameter;

    public ConverterComparer(IValueConverter converter,
                                ListSortDirection direction,
                                string path,
                                object parameter)
    {
        m_Converter = converter;
        m_Direction = direction;
        m_Path = path;
        m_Parameter = parameter;
    }

    /// <summary>
    /// The converter gets the value the binding's path reads from each row item (the whole item
    /// when there is no path) and the binding's parameter. Sorting n rows converts roughly
    /// 2·n·log n times.
    /// </summary>
    public int Compare(object x, object y)
    {
        // Always converts to typeof(string) under the thread's current culture. Comparer.Default
        // then puts null first and compares strings with the current culture.
        object compareValueX = m_Converter.Convert(GetValue(x), typeof(string), m_Parameter, System.Threading.Thread.CurrentThread.CurrentCulture);
        object compareValueY = m_Converter.Convert(GetValue(y), typeof(string), m_Parameter, System.Threading.Thread.CurrentThread.CurrentCulture);
        if (m_Direction == ListSortDirection.Ascending)
        {
            return Comparer.Default.Compare(compareValueX, compareValueY);
        }
        else
        {
            return Comparer.Default.Compare(compareValueX, compareValueY) * -1;
        }
    }

    /// <summary>
    /// Walks a dotted path such as "Rule.Name" by reflection, reading one public property per
    /// segment. A missing property or a null value along the way yields null.
    /// </summary>
    private object GetValue(object item)
    {
        if (!string.IsNullOrEmpty(m_Path))
        {
            foreach (var name in m_Path.Split('.'))
                item = item?.GetType().GetProperty(name)?.GetValue(item);
        }

        return item;
    }
}
