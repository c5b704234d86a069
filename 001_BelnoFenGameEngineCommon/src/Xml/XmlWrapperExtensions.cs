/*
 * Converts the text of an XElementWrapper into typed values for content loading: integers, floats,
 * bools, enums, strings, colors, vectors and file resources. Two families run side by side. The
 * plain converters read el.Value directly and fail when the element is missing or its text does
 * not parse. The WithDefault variants return the given default only when the element itself is
 * null, and they still throw on bad text. Numeric parsing passes the invariant culture, so a
 * decimal point is '.' whatever the machine's locale, and several converters build on others, such
 * as booleans on bytes and resources on their path constructors.
 */
using System;
using System.Globalization;
using System.Linq;

using BelnoFen.GameEngine.Common.Extensions;
using BelnoFen.GameEngine.Common.Xml.XmlDataObjects.Primitives;
using BelnoFen.GameEngine.Common.Xml.XmlDataObjects.Resources;

namespace BelnoFen.GameEngine.Common.Xml
{
    public static class XmlWrapperExtensions
    {
        /// <summary>
        /// Runs a caller-supplied converter after checking that the element exists, so a missing
        /// element gives one generic exception instead of whatever the converter would throw on
        /// null.
        /// </summary>
        public static T Parse<T>(
            this XElementWrapper el,
            Func<XElementWrapper, T> func)
        {
            if (el == null)
            {
                throw new Exception("Not defined attribute");
            }

            return func(el);
        }

        /// <summary>
        /// A boolean is stored as a byte and only 1 counts as true, so "0", "2" or "255" all give
        /// false, while "true" or "-1" throw because byte.Parse rejects them.
        /// </summary>
        public static bool ToBool(this XElementWrapper el)
        {
            return ToByte(el) == 1;
        }

        public static bool ToBoolWithDefault(
            this XElementWrapper el,
            bool defaultValue)
        {
            // The bool default is mapped to 1 or 0 so the byte path can handle it; a missing
            // element with default true yields 1 and therefore true.
            return ToByteWithDefault(
                       el,
                       defaultValue
                           ? (byte)1
                           : (byte)0)
                   == 1;
        }

        public static byte ToByte(this XElementWrapper el)
        {
            return byte.Parse(el.Value, NumberFormatInfo.InvariantInfo);
        }

        public static byte ToByteWithDefault(
            this XElementWrapper el,
            byte defaultValue)
        {
            return el == null
                       ? defaultValue
                       : byte.Parse(el.Value, NumberFormatInfo.InvariantInfo);
        }

        /// <summary>
        /// Nullable overload lets a caller pass null as the default, so a missing element can be
        /// told apart from any stored byte.
        /// </summary>
        public static byte? ToByteWithDefault(
            this XElementWrapper el,
            byte? defaultValue)
        {
            return el == null
                       ? defaultValue
                       : byte.Parse(el.Value, NumberFormatInfo.InvariantInfo);
        }

        public static double ToDouble(this XElementWrapper el)
        {
            return double.Parse(el.Value, NumberFormatInfo.InvariantInfo);
        }

        public static double ToDoubleWithDefault(
            this XElementWrapper el,
            double defaultValue)
        {
            return el == null
                       ? defaultValue
                       : double.Parse(el.Value, NumberFormatInfo.InvariantInfo);
        }

        /// <summary>
        /// Reads the enum by its numeric byte value, not by its name, and Enum.ToObject does not
        /// check that the value is defined, so "7" for a three-member enum still yields a value of
        /// 7.
        /// </summary>
        public static T ToEnum<T>(this XElementWrapper el)
            where T : struct
        {
            return (T)Enum.ToObject(
                typeof(T),
                byte.Parse(el.Value));
        }

        /// <summary>
        /// Reads the enum by its member text through EnumExtensions.TryParse and throws with the
        /// type name and the raw text when that fails.
        /// </summary>
        public static T ToEnumByParse<T>(this XElementWrapper el)
            where T : struct
        {
            T result;
            if (EnumExtensions.TryParse(el.Value, out result))
            {
                return result;
            }

            throw new Exception("Unknown " + typeof(T).Name + " value: " + el.Value);
        }

        public static T ToEnumWithDefault<T>(
            this XElementWrapper el,
            T defaultValue)
            where T : struct
        {
            if (el == null)
            {
                return defaultValue;
            }

            // Unlike ToEnum, an undefined number falls back to the default: for an enum defined as
            // 0..2, "5" returns defaultValue, while text that is not a byte still throws.
            // Enum.IsDefined is handed the value as T, which it accepts whatever T's underlying
            // type is.
            var t = typeof(T);
            var value = Enum.ToObject(t, byte.Parse(el.Value));
            return Enum.IsDefined(t, value)
                       ? (T)value
                       : defaultValue;
        }

        public static float ToFloat(this XElementWrapper el)
        {
            return float.Parse(el.Value, NumberFormatInfo.InvariantInfo);
        }

        public static float ToFloatWithDefault(
            this XElementWrapper el,
            float defaultValue)
        {
            return el == null
                       ? defaultValue
                       : float.Parse(el.Value, NumberFormatInfo.InvariantInfo);
        }

        public static short ToInt16(this XElementWrapper el)
        {
            return short.Parse(el.Value, NumberFormatInfo.InvariantInfo);
        }

        public static int ToInt32(this XElementWrapper el)
        {
            return int.Parse(el.Value, NumberFormatInfo.InvariantInfo);
        }

        public static sbyte ToSByte(this XElementWrapper el)
        {
            return sbyte.Parse(el.Value, NumberFormatInfo.InvariantInfo);
        }

        public static sbyte ToSByteWithDefault(
            this XElementWrapper el,
            sbyte defaultValue)
        {
            return el == null
                       ? defaultValue
                       : sbyte.Parse(el.Value, NumberFormatInfo.InvariantInfo);
        }

        public static string ToStringWithDefault(
            this XElementWrapper el,
            string defaultValue)
        {
            return el == null
                       ? defaultValue
                       : el.Value;
        }

        /// <summary>
        /// Also treats an element that is present but empty as missing, so an empty title element
        /// yields the default, whereas ToStringWithDefault would return an empty string.
        /// </summary>
        public static string ToStringWithDefaultIfEmpty(
            this XElementWrapper el,
            string defaultValue)
        {
            return (el == null)
                   || string.IsNullOrEmpty(el.Value)
                       ? defaultValue
                       : el.Value;
        }

        public static ushort ToUInt16(this XElementWrapper el)
        {
            return ushort.Parse(el.Value, NumberFormatInfo.InvariantInfo);
        }

        public static ushort ToUInt16WithDefault(
            this XElementWrapper el,
            ushort defaultValue)
        {
            return el == null
                       ? defaultValue
                       : ushort.Parse(el.Value, NumberFormatInfo.InvariantInfo);
        }

        public static uint ToUInt32(this XElementWrapper el)
        {
            return uint.Parse(el.Value, NumberFormatInfo.InvariantInfo);
        }

        public static uint ToUInt32WithDefault(
            this XElementWrapper el,
            uint defaultValue)
        {
            return el == null
                       ? defaultValue
                       : uint.Parse(el.Value, NumberFormatInfo.InvariantInfo);
        }

        public static XmlColor ToXmlColor(this XElementWrapper el)
        {
            return XmlColor.Parse(el.Value);
        }

        public static XmlColor? ToXmlColorWithDefault(
            this XElementWrapper el,
            XmlColor? defaultValue)
        {
            return el == null
                       ? defaultValue
                       : XmlColor.Parse(el.Value);
        }

        public static XmlColor ToXmlColorWithDefault(
            this XElementWrapper el,
            XmlColor defaultValue)
        {
            return el == null
                       ? defaultValue
                       : XmlColor.Parse(el.Value);
        }

        /// <summary>
        /// Accepts two layouts: a leaf element whose text is one path, or a parent whose child
        /// elements each hold one path. A missing element or an empty leaf gives an empty array
        /// rather than null, so callers can iterate without checks.
        /// </summary>
        public static XmlSoundResource[] ToXmlSoundResouces(this XElementWrapper el)
        {
            if (el == null)
            {
                return new XmlSoundResource[0];
            }

            if (!el.HasElements)
            {
                var t = el.Value;
                if (string.IsNullOrEmpty(t))
                {
                    return new XmlSoundResource[0];
                }

                return new[]
                {
                    new XmlSoundResource(t)
                };
            }

            // Counting first sizes the array exactly. Each child's text then becomes one resource
            // in document order, and an empty child text makes the resource constructor throw.
            var result = new XmlSoundResource[el.Elements().Count()];
            int i = 0;
            foreach (var e in el.Elements())
            {
                result[i++] = new XmlSoundResource(e.Value);
            }

            return result;
        }

        public static XmlSoundResource ToXmlSoundResource(this XElementWrapper el)
        {
            return new XmlSoundResource(el.Value);
        }

        public static XmlSoundResource ToXmlSoundResourceWithDefault(
            this XElementWrapper el,
            XmlSoundResource defaultValue)
        {
            return el == null
                       ? defaultValue
                       : new XmlSoundResource(el.Value);
        }

        public static XmlTextureResource ToXmlTexture(this XElementWrapper el)
        {
            return new XmlTextureResource(el.Value);
        }

        /// <summary>
        /// Returns null instead of a resource when the text is empty, because the resource
        /// constructor would otherwise throw on a zero-length path.
        /// </summary>
        public static XmlTextureResource ToXmlTextureResouceIfNotEmpty(this XElementWrapper el)
        {
            return !string.IsNullOrEmpty(el.Value)
                       ? new XmlTextureResource(el.Value)
                       : null;
        }

        public static XmlTextureResource ToXmlTextureWithDefault(
            this XElementWrapper el,
            XmlTextureResource defaultValue)
        {
            return el == null
                       ? defaultValue
                       : new XmlTextureResource(el.Value);
        }

        public static XmlVector2 ToXmlVector2(this XElementWrapper el)
        {
            return XmlVector2.Parse(el.Value);
        }

        public static XmlVector2 ToXmlVector2WithDefault(
            this XElementWrapper el,
            XmlVector2 defaultValue)
        {
            return el == null
                       ? defaultValue
                       : XmlVector2.Parse(el.Value);
        }

        public static XmlVector3 ToXmlVector3(this XElementWrapper el)
        {
            return XmlVector3.Parse(el.Value);
        }

        public static XmlVector3 ToXmlVector3WithDefault(
            this XElementWrapper el,
            XmlVector3 defaultValue)
        {
            return el == null
                       ? defaultValue
                       : XmlVector3.Parse(el.Value);
        }

        /// <summary>
        /// Delegates to XmlVector4.Parse, so a single number fills all four components and "random"
        /// yields null components.
        /// </summary>
        public static XmlVector4 ToXmlVector4(this XElementWrapper el)
        {
            return XmlVector4.Parse(el.Value);
        }
    }
}
