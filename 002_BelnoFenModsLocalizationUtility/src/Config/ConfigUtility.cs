using System.Collections.Generic;
using System.Linq;

namespace BelnoFen.ModsLocalizationUtility.Config
{
    /// <summary>
    /// The tool's settings file, in the working folder, with a default for every ConfigKeys member.
    /// </summary>
    public class ConfigUtility : BelnoFen.GameEngine.Common.Config.Config
    {
        public ConfigUtility()
            : base("ModsLocalizationUtilitySettings.xml")
        {
            this.SetupSettingsEnumTypes(typeof(ConfigKeys));
            this.SetDefaultSettings(new Dictionary<object, object>());
        }

        public override Dictionary<object, string> GetDefaultSettings(IDictionary<object, object> newDefaultSettings)
        {
            return newDefaultSettings.ToDictionary(p => p.Key, p => p.Value.ToString());
        }
    }
}
