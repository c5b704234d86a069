/*
 * The text encoding of the engine's files and network data (UTF-8 without a byte order mark), and
 * the binary string layout: the byte count as a UInt29, then the encoded bytes.
 */
namespace BelnoFen.GameEngine.Common.Utils
{
    using System.IO;
    using System.Text;
    using BelnoFen.GameEngine.Common.Extensions;

    public static class TextConverter
    {
        public static readonly Encoding Encoding = new UTF8Encoding(false);

        /// <summary>
        /// Reads a string written by WriteString.
        /// </summary>
        public static string ReadString(BinaryReader reader)
        {
            var length = (int)UInt29Helper.ReadUInt29(reader);
            return length == 0 ? string.Empty : Encoding.GetString(reader.ReadBytes(length));
        }

        public static string ToText(this byte[] data)
        {
            return Encoding.GetString(data);
        }

        /// <summary>
        /// Writes the byte count and the bytes of the string; null is written as an empty string.
        /// </summary>
        public static void WriteString(BinaryWriter writer, string str)
        {
            var bytes = Encoding.GetBytes(str ?? string.Empty);
            UInt29Helper.WriteUInt29(writer, (uint)bytes.Length);
            writer.Write(bytes);
        }
    }
}
