/*
 * Reads a 32-bit unsigned integer, four bytes, from the wrapper and wraps it in an XmlTypeId.
 */
using BelnoFen.GameEngine.Common.DataStructures;
using BelnoFen.GameEngine.Common.Xml;

namespace BelnoFen.GameEngine.Common.Extensions
{
    public static class BinaryReaderWrapperExtensions
    {
        public static XmlTypeId ReadXmlTypeId(this BinaryReaderWrapper reader)
        {
            return new XmlTypeId(reader.ReadUInt32());
        }
    }
}
