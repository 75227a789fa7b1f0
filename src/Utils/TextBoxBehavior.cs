/*
 * Provides attached properties for TextBox. SelectAllTextOnFocus selects the whole text whenever
 * the box gains focus, including through a first mouse click. ClearAll empties the box each time
 * its value changes.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace WindowsFirewallControl.Utils
{
    public class TextBoxBehavior
    {
        public static readonly DependencyProperty SelectAllTextOnFocusProperty = DependencyProperty.RegisterAttached(
            "SelectAllTextOnFocus",
            typeof(bool),
            typeof(TextBoxBehavior),
            new UIPropertyMetadata(false, OnSelectAllTextOnFocusChanged));

        public static bool GetSelectAllTextOnFocus(TextBox textBox)
        {
            return (bool)textBox.GetValue(SelectAllTextOnFocusProperty);
        }

        public static void SetSelectAllTextOnFocus(TextBox textBox, bool value)
        {
            textBox.SetValue(SelectAllTextOnFocusProperty, value);
        }

        private static void OnSelectAllTextOnFocusChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            TextBox textBox = d as TextBox;

            if (textBox == null)
                return;

            if (!(e.NewValue is bool))
                return;

            if ((bool)e.NewValue)
            {
                // Setting the property to true subscribes both handlers; setting it to false
                // removes them again.
                textBox.GotFocus += SelectAll;
                textBox.PreviewMouseDown += IgnoreMouseButton;
            }
            else
            {
                textBox.GotFocus -= SelectAll;
                textBox.PreviewMouseDown -= IgnoreMouseButton;
            }
        }

        private static void SelectAll(object sender, RoutedEventArgs e)
        {
            // Uses OriginalSource, so a GotFocus that comes from a nested element which is not a
            // TextBox selects nothing.
            var textBox = e.OriginalSource as TextBox;

            if (textBox == null)
                return;

            textBox.SelectAll();
        }

        /// <summary>
        /// The first click on an unfocused box is marked handled and the box is focused directly,
        /// so the click does not place the caret and undo the selection that SelectAll just made.
        /// </summary>
        private static void IgnoreMouseButton(object sender, MouseButtonEventArgs e)
        {
            var textBox = sender as TextBox;

            if (textBox == null)
                return;

            // Once the box has keyboard focus, clicks pass through normally so the user can place
            // the caret or select part of the text.
            if (textBox.IsKeyboardFocusWithin)
                return;

            e.Handled = true;
            textBox.Focus();
        }

        public static readonly DependencyProperty ClearAllAttachedProperty =
            DependencyProperty.RegisterAttached(
              "ClearAll",
              typeof(bool),
              typeof(TextBoxBehavior),
              new UIPropertyMetadata(false, OnClearAllAttachedPropertyChanged)
        );

        public static bool GetClearAll(TextBox target)
        {
            return (bool)target.GetValue(ClearAllAttachedProperty);
        }

        public static void SetClearAll(TextBox target, bool value)
        {
            target.SetValue(ClearAllAttachedProperty, value);
        }

        /// <summary>
        /// Runs on any change of the value, whether to true or to false, so toggling ClearAll
        /// empties the text each time. The target is expected to be a TextBox.
        /// </summary>
        private static void OnClearAllAttachedPropertyChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
            ((TextBox)o).Clear();
        }
    }
}
