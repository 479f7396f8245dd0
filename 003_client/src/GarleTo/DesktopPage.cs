/*
 * Defines two enums: six page names and four link states, from Off through Stopping.
 */
namespace GarleTo
{
    internal enum DesktopPage
    {
        Home,
        Profile,
        Advanced,
        Rules,
        Subscription,
        Referrals
    }

    internal enum LinkState
    {
        Off,
        Connecting,
        On,
        Stopping
    }
}
