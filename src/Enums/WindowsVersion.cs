/*
 * Names the Windows releases from XP to 10, oldest first.
 */
namespace WindowsFirewallControl.Enums
{
    public enum WindowsVersion
    {
        WindowsXp,
        WindowsVista,
        Windows7,
        Windows8,
        Windows10
    }
}
