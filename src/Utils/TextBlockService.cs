/*
 * Keeps a read-only attached IsTextTrimmed flag on every TextBlock, recomputed when the mouse
 * enters it, so styles can react only to text that is actually cut off. A class handler registered
 * in the static constructor catches MouseEnter for all TextBlocks, even when the event is already
 * handled, and measures the full text against the block's width.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace WindowsFirewallControl.Utils;

public class TextBlockService
{
    public static readonly DependencyPropertyKey IsTextTrimmedKey = DependencyProperty.RegisterAttachedReadOnly(
    "IsTextTrimmed", typeof(bool), typeof(TextBlockService), new PropertyMetadata(false));

    public static readonly DependencyProperty IsTextTrimmedProperty = IsTextTrimmedKey.DependencyProperty;


    static TextBlockService()
    {
        EventManager.RegisterClassHandler(
          typeof(TextBlock),
          UIElement.MouseEnterEvent,
          new RoutedEventHandler(OnTextBlockMouseEnter),
          true);
    }

    [AttachedPropertyBrowsableForType(typeof(TextBlock))]
    public static bool GetIsTextTrimmed(TextBlock target)
    {
        return (bool)target.GetValue(IsTextTrimmedProperty);
    }

    /// <summary>
    /// The value is refreshed only on mouse enter, so a later resize shows up at the next hover.
    /// </summary>
    public static void OnTextBlockMouseEnter(object sender, System.EventArgs e)
    {
        if (sender is TextBlock textBlock)
        {
            // Only blocks with TextTrimming set are measured; all others get false.
            SetIsTextTrimmed(textBlock, textBlock.TextTrimming != TextTrimming.None && CalculateIsTextTrimmed(textBlock));
        }
    }

    private static void SetIsTextTrimmed(DependencyObject target, bool value)
    {
        target.SetValue(IsTextTrimmedKey, value);
    }

    /// <summary>
    /// Lays out the untrimmed text with the block's font and no width limit, then compares its
    /// width with the block's. For example, 180 against an ActualWidth of 150 gives true.
    /// </summary>
    private static bool CalculateIsTextTrimmed(TextBlock textBlock)
    {
        var typeface = new Typeface(textBlock.FontFamily, textBlock.FontStyle, textBlock.FontWeight, textBlock.FontStretch);
        var formattedText = new FormattedText(
          textBlock.Text,
          System.Threading.Thread.CurrentThread.CurrentCulture,
          textBlock.FlowDirection,
          typeface,
          textBlock.FontSize,
          textBlock.Foreground,
      1.25);
        return formattedText.Width > textBlock.ActualWidth;
    }
}
