/*
 * Enum helpers: parsing a member name, the text of a member's [Description] attribute, and
 * checking whether an enum type has a member of a given name.
 */
namespace BelnoFen.GameEngine.Common.Extensions
{
    using System;
    using System.ComponentModel;
    using System.Linq;

    public static class EnumExtensions
    {
        /// <summary>
        /// Returns the [Description] text of the member, or null when it has none.
        /// </summary>
        public static string GetDescription(this Enum value)
        {
            var field = value.GetType().GetField(value.ToString());
            var attribute = field?.GetCustomAttributes(typeof(DescriptionAttribute), false)
                                  .OfType<DescriptionAttribute>()
                                  .FirstOrDefault();
            return attribute?.Description;
        }

        public static bool IsDefined(this Type enumType, string name, bool ignoreCase)
        {
            var comparison = ignoreCase ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
            return Enum.GetNames(enumType).Any(n => string.Equals(n, name, comparison));
        }

        public static bool TryParse<T>(string value, out T result)
            where T : struct
        {
            return Enum.TryParse(value, out result);
        }
    }
}
