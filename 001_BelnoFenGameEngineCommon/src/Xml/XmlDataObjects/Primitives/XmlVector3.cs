/*
 * Three-component vector read from content text, parsed by the rules of XmlVector4: each component
 * is a number or the word "random", stored as null.
 */
namespace BelnoFen.GameEngine.Common.Xml.XmlDataObjects.Primitives
{
    public struct XmlVector3
    {
        public readonly float? X;

        public readonly float? Y;

        public readonly float? Z;

        public XmlVector3(float? x, float? y, float? z)
        {
            this.X = x;
            this.Y = y;
            this.Z = z;
        }

        /// <summary>
        /// Takes "x;y;z" or "x,y,z", or one value for all three components.
        /// </summary>
        public static XmlVector3 Parse(string value)
        {
            var components = XmlComponentsParser.Parse(value, 3, nameof(XmlVector3));
            return new XmlVector3(components[0], components[1], components[2]);
        }
    }
}
