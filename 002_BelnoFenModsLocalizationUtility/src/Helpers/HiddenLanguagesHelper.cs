/*
 * Keeps the list of hidden language names in a static cache that is loaded from the configuration
 * on first read and saved back on each write. The setter replaces the cache, stores the names as
 * one comma-joined string and saves the settings. The membership check reads through the same
 * property, so it also loads the list.
 */
using System;
using System.Linq;
using BelnoFen.GameEngine.Common.Extensions;
using BelnoFen.ModsLocalizationUtility.Config;

namespace BelnoFen.ModsLocalizationUtility.Helpers
{
    public class HiddenLanguagesHelper
    {
        private static string[] hiddenLanguages;

        public static string[] HiddenLanguages
        {
            get
            {
                // The list loads only once. A missing setting gives an empty array, and empty
                // items such as those from ",," are dropped.
                if (hiddenLanguages == null)
                {
                    hiddenLanguages = (GlobalUtility.Config[ConfigKeys.HiddenLanguages] ?? string.Empty).Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                }

                return hiddenLanguages;
            }

            set
            {
                hiddenLanguages = value;
                GlobalUtility.Config[ConfigKeys.HiddenLanguages] = hiddenLanguages.GetJoinedString(",");
                GlobalUtility.Config.SaveSettings();
            }
        }

        /// <summary>
        /// Contains compares whole names exactly and case-sensitively, so "EN" does not match a
        /// stored "en".
        /// </summary>
        public static bool IsLanguageHidden(string language)
        {
            return HiddenLanguages.Contains(language);
        }
    }
}
