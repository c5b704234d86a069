/*
 * Color read from content text as red, green, blue and alpha, parsed by the rules of XmlVector4:
 * each component is a number or the word "random", stored as null.
 */
namespace BelnoFen.GameEngine.Common.Xml.XmlDataObjects.Primitives
{
    public struct XmlColor
    {
        public readonly float? R;

        public readonly float? G;

        public readonly float? B;

        public readonly float? A;

        public XmlColor(float? r, float? g, float? b, float? a)
        {
            this.R = r;
            this.G = g;
            this.B = b;
            this.A = a;
        }

        /// <summary>
        /// Takes "r;g;b;a" or "r,g,b,a", or one value for all four components.
        /// </summary>
        public static XmlColor Parse(string value)
        {
            var components = XmlComponentsParser.Parse(value, 4, nameof(XmlColor));
            return new XmlColor(components[0], components[1], components[2], components[3]);
        }
    }
}
