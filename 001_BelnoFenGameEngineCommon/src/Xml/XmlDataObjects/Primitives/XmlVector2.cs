/*
 * Two-component vector read from content text, parsed by the rules of XmlVector4: each component
 * is a number or the word "random", stored as null.
 */
namespace BelnoFen.GameEngine.Common.Xml.XmlDataObjects.Primitives
{
    public struct XmlVector2
    {
        public readonly float? X;

        public readonly float? Y;

        public XmlVector2(float? x, float? y)
        {
            this.X = x;
            this.Y = y;
        }

        /// <summary>
        /// Takes "x;y" or "x,y", or one value for both components.
        /// </summary>
        public static XmlVector2 Parse(string value)
        {
            var components = XmlComponentsParser.Parse(value, 2, nameof(XmlVector2));
            return new XmlVector2(components[0], components[1]);
        }
    }
}
