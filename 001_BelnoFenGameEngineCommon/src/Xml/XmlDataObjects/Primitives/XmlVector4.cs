/*
 * Four-component vector read from content text, where each component may be a number or the word
 * "random", stored as null. Parse lowercases the input, splits on ';' if present and otherwise on
 * ',', and needs exactly four parts. Text with neither separator sets all four components to one
 * value. The implicit conversion to Vector4 reads each component's Value, so it works only when no
 * component is random.
 */
using System;
using System.Globalization;
using System.Reflection;

namespace BelnoFen.GameEngine.Common.Xml.XmlDataObjects.Primitives
{
    [Serializable]
    [Obfuscation(Exclude = true, ApplyToMembers = true)]
    public struct XmlVector4
    {
        public static readonly XmlVector4 Identity = new XmlVector4(1, 1, 1, 1);

        /// <summary>
        /// All components are null, the same result as parsing "random".
        /// </summary>
        public static readonly XmlVector4 Random = new XmlVector4(null, null, null, null);

        public static readonly XmlVector4 Zero = new XmlVector4(0, 0, 0, 0);

        public readonly float? W;

        public readonly float? X;

        public readonly float? Y;

        public readonly float? Z;

        public XmlVector4(float? x, float? y, float? z, float? w)
        {
            this.X = x;
            this.Y = y;
            this.Z = z;
            this.W = w;
        }

        public static implicit operator Common.Primitives.Vector4(XmlVector4 xmlVector)
        {
            return new Common.Primitives.Vector4(
                xmlVector.X.Value,
                xmlVector.Y.Value,
                xmlVector.Z.Value,
                xmlVector.W.Value);
        }

        public static XmlVector4 Parse(string value)
        {
            value = value.ToLower();
            float? x, y, z, w;
            var separator = string.Empty;
            // ';' is checked first, so "1;2;3;4" and "1,2,3,4" both parse, and mixed text such as
            // "1,2;3;4;5" is split only on ';'.
            if (value.Contains(";"))
            {
                separator = ";";
            }
            else if (value.Contains(","))
            {
                separator = ",";
            }

            // For example, "0.5" gives (0.5, 0.5, 0.5, 0.5) and "RANDOM" gives the same value as
            // Random.
            if (separator.Length == 0)
            {
                x = ParseValue(value);
                return new XmlVector4(
                    x,
                    x,
                    x,
                    x);
            }

            var args = value.Split(separator[0]);

            if (args.Length != 4)
            {
                throw new Exception("Incorrect XmlVector3 data form");
            }

            x = ParseValue(args[0]);
            y = ParseValue(args[1]);
            z = ParseValue(args[2]);
            w = ParseValue(args[3]);

            return new XmlVector4(
                x,
                y,
                z,
                w);
        }

        private static float? ParseValue(string value)
        {
            // The whole input was lowercased earlier, so any casing of random matches here.
            if (value == "random")
            {
                return null;
            }

            // An empty part means 0, so "1;;2;3" gives (1, 0, 2, 3).
            return value.Length == 0
                       ? 0
                       : float.Parse(value, NumberFormatInfo.InvariantInfo);
        }
    }
}
