using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using GameLauncherCore;

namespace GameLauncher.Models;

/// <summary>
/// Small all-caps labels (button and navigation text) that read as
/// letter-spaced.  Spaces inside a XAML attribute value are normalised away, so
/// the gap is inserted in code.
///
/// The hair count is a DEPENDENCY property: labels can be tuned
/// per element, and changing it after the text is set reapplies the
/// spacing with the new count.
/// </summary>
public static class Spaced
{
    public static readonly DependencyProperty TextProperty =
        DependencyProperty.RegisterAttached(
            "Text", typeof(string), typeof(Spaced),
            new PropertyMetadata(null, Refresh));

    public static readonly DependencyProperty HairsProperty =
        DependencyProperty.RegisterAttached(
            "Hairs", typeof(int), typeof(Spaced),
            new PropertyMetadata(1, Refresh));

    public static string GetText(System.Windows.DependencyObject element) =>
        (string)element.GetValue(TextProperty);

    public static void SetText(System.Windows.DependencyObject element, string value)
        => element.SetValue(TextProperty, value);

    public static int GetHairs(System.Windows.DependencyObject element) =>
        (int)element.GetValue(HairsProperty);

    public static void SetHairs(System.Windows.DependencyObject element, int value)
        => element.SetValue(HairsProperty, value);

    public static void Set(TextBlock block, string text) => SetText(block, text);

    /// <summary>
    /// Shared by both properties, so changing either the text or the hair count respaces the label.
    /// </summary>
    private static void Refresh(System.Windows.DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        // Attached to anything but a TextBlock, the values are stored but ignored.
        if (d is not TextBlock block) return;
        var text = GetText(block);
        // Changing the hair count before the text is set has nothing to spread yet.
        if (text is null) return;
        block.Text = LetterSpacing.Spread(text, GetHairs(block));
        // Screen readers get the unspaced text rather than the spread one.
        AutomationProperties.SetName(block, text);
    }
}
