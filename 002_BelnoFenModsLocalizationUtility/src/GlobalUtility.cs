/*
 * Holds one settings object for the whole application, created when the type initializes.
 */
namespace BelnoFen.ModsLocalizationUtility
{
    using BelnoFen.ModsLocalizationUtility.Config;

    public static class GlobalUtility
    {
        public static ConfigUtility Config = new ConfigUtility();
    }
}
