namespace Welrelor.Indoor.Platform
{
    /// <summary>
    /// Where the platform layers publish themselves at start; the rest of the app reads from here, and
    /// a service stays null on a platform that has none.
    /// </summary>
    public static class PlatformServices
    {
        public static IBleTransport Ble { get; set; }

        public static ISecureStore SecureStore { get; set; }
    }
}
