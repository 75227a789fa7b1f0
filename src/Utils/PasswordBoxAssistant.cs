/*
 * Gives PasswordBox a bindable BoundPassword attached property, since Password itself can't be
 * bound. With BindPassword true, typing updates BoundPassword through HandlePasswordChanged, and a
 * new BoundPassword from the source is written into Password by OnBoundPasswordChanged. The
 * private UpdatingPassword flag marks a change that came from the box, so it isn't written back.
 */
#region Using Directives

using System.Windows;
using System.Windows.Controls;

#endregion

namespace WindowsFirewallControl.Utils;

public static class PasswordBoxAssistant
{
    private static void OnBoundPasswordChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not PasswordBox psw || !GetBindPassword(d))
            return;

        // The handler is unhooked while Password is set, so the change doesn't come back through
        // HandlePasswordChanged into BoundPassword.
        psw.PasswordChanged -= new RoutedEventHandler(HandlePasswordChanged);

        string newValue = (string)e.NewValue;

        // When the change started in the box, Password already holds the value, so it is left
        // alone.
        if (!GetUpdatingPassword(psw))
        {
            psw.Password = newValue;
        }

        psw.PasswordChanged += new RoutedEventHandler(HandlePasswordChanged);
    }

    /// <summary>
    /// The default is empty, so an empty source value raises no change and leaves the box
    /// untouched.
    /// </summary>
    public static readonly DependencyProperty BoundPassword =
        DependencyProperty.RegisterAttached("BoundPassword", typeof(string),
        typeof(PasswordBoxAssistant),
        new PropertyMetadata(string.Empty, new PropertyChangedCallback(OnBoundPasswordChanged)));

    public static readonly DependencyProperty BindPassword = DependencyProperty.RegisterAttached(
        "BindPassword", typeof(bool), typeof(PasswordBoxAssistant), new PropertyMetadata(
            false, new PropertyChangedCallback(OnBindPasswordChanged)));

    private static readonly DependencyProperty m_UpdatingPassword =
        DependencyProperty.RegisterAttached("UpdatingPassword", typeof(bool),
        typeof(PasswordBoxAssistant), new PropertyMetadata(false));

    /// <summary>
    /// Adds or removes the single PasswordChanged handler as the flag turns on or off. Removing
    /// with a new delegate works because delegates to the same static method compare equal.
    /// </summary>
    private static void OnBindPasswordChanged(DependencyObject dp, DependencyPropertyChangedEventArgs e)
    {
        if (dp is PasswordBox psw)
        {
            bool oldValue = (bool)e.OldValue;
            bool newValue = (bool)e.NewValue;
            if (oldValue)
            {
                psw.PasswordChanged -= new RoutedEventHandler(HandlePasswordChanged);
            }

            if (newValue)
            {
                psw.PasswordChanged += new RoutedEventHandler(HandlePasswordChanged);
            }
        }
    }

    private static void HandlePasswordChanged(object sender, RoutedEventArgs e)
    {
        var psw = sender as PasswordBox;

        // Set before BoundPassword changes so that OnBoundPasswordChanged, which runs inside
        // SetBoundPassword, sees the change came from the box.
        SetUpdatingPassword(psw, true);

        if (psw == null)
            return;

        SetBoundPassword(psw, psw.Password);
        SetUpdatingPassword(psw, false);
    }

    public static void SetBindPassword(DependencyObject dp, bool value)
    {
        dp.SetValue(BindPassword, value);
    }

    public static bool GetBindPassword(DependencyObject dp)
    {
        return (bool)dp.GetValue(BindPassword);
    }

    public static string GetBoundPassword(DependencyObject dp)
    {
        return (string)dp.GetValue(BoundPassword);
    }
    public static void SetBoundPassword(DependencyObject dp, string value)
    {
        dp.SetValue(BoundPassword, value);
    }

    private static bool GetUpdatingPassword(DependencyObject dp)
    {
        return (bool)dp.GetValue(m_UpdatingPassword);
    }

    private static void SetUpdatingPassword(DependencyObject dp, bool value)
    {
        dp.SetValue(m_UpdatingPassword, value);
    }
}
