/*
 * Shared parsing for XmlVector2, XmlVector3 and XmlColor, with the rules of XmlVector4: the text is
 * lowercased and split on ';' if present and otherwise on ','; text with neither separator gives
 * one value for every component; "random" gives null and an empty part gives 0.
 */
namespace BelnoFen.GameEngine.Common.Xml.XmlDataObjects.Primitives
{
    using System;
    using System.Globalization;

    internal static class XmlComponentsParser
    {
        /// <summary>
        /// Returns exactly count components, or throws when the text has another number of parts.
        /// </summary>
        public static float?[] Parse(string value, int count, string typeName)
        {
            value = value.ToLower();
            var separator = value.Contains(";")
                                ? ';'
                                : ',';
            var args = value.Split(separator);
            var components = new float?[count];
            if (args.Length == 1)
            {
                for (var i = 0; i < count; i++)
                {
                    components[i] = ParseValue(value);
                }

                return components;
            }

            if (args.Length != count)
            {
                throw new Exception("Incorrect " + typeName + " data form");
            }

            for (var i = 0; i < count; i++)
            {
                components[i] = ParseValue(args[i]);
            }

            return components;
        }

        private static float? ParseValue(string value)
        {
            if (value == "random")
            {
                return null;
            }

            return value.Length == 0
                       ? 0
                       : float.Parse(value, NumberFormatInfo.InvariantInfo);
        }
    }
}
