using System.ComponentModel;

namespace BelnoFen.ModsLocalizationUtility.Config
{
    /// <summary>
    /// The tool's settings; each defaults to an empty string.
    /// </summary>
    public enum ConfigKeys
    {
        [DefaultValue("")]
        CoreRootPath,

        /// <summary>
        /// Comma-separated language codes.
        /// </summary>
        [DefaultValue("")]
        HiddenLanguages,

        [DefaultValue("")]
        LocalizationModSavePath,

        /// <summary>
        /// Comma-separated language codes last chosen for the language mod export.
        /// </summary>
        [DefaultValue("")]
        LocalizationModSaveLanguages
    }
}
