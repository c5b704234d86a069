/*
 * Holds the current search text for the whole tool. Setting it invalidates every registered
 * SearchableTextControl, so each one redraws.
 */
using System.Collections.Generic;
using BelnoFen.ModsLocalizationUtility.Controls;

namespace BelnoFen.ModsLocalizationUtility.ViewModels
{
    /// <summary>
    /// The text searched for, shared by every loaded SearchableTextControl, which redraws its
    /// highlights when the text changes.
    /// </summary>
    public static class TextSearchHelper
    {
        /// <summary>
        /// Being a set, registering the same control twice keeps a single entry, and unregistering
        /// a control that is not there does nothing.
        /// </summary>
        private static readonly HashSet<SearchableTextControl> Controls = new HashSet<SearchableTextControl>();

        private static string currentTextToSearch = string.Empty;

        public static string CurrentTextToSearch
        {
            get => currentTextToSearch;
            set
            {
                currentTextToSearch = value;
                foreach (var control in Controls)
                {
                    control.InvalidateVisual();
                }
            }
        }

        /// <summary>
        /// True for null or empty text; MainWindow.Search then does nothing.
        /// </summary>
        public static bool IsSearchDisabled => string.IsNullOrEmpty(currentTextToSearch);

        public static void Register(SearchableTextControl control)
        {
            Controls.Add(control);
        }

        public static void Unregister(SearchableTextControl control)
        {
            Controls.Remove(control);
        }
    }
}
