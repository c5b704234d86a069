/*
 * Reads an XML attribute's value, falling back to a default when the attribute is missing.
 */
namespace BelnoFen.GameEngine.Common.Extensions
{
    using System.Xml.Linq;

    public static class XAttributeExtensions
    {
        public static string ToStringWithDefault(this XAttribute attribute, string defaultValue = null)
        {
            return attribute == null ? defaultValue : attribute.Value;
        }
    }
}
