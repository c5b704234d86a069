/*
 * Decodes a byte array to a string with TextConverter.Encoding, dropping a leading UTF-8 byte
 * order mark first.
 */
using BelnoFen.GameEngine.Common.Utils;

namespace BelnoFen.GameEngine.Common.Helpers
{
    public static class StringHelper
    {
        public static string GetUtf8StringWithoutBOM(this byte[] data)
        {
            string contents;
            //Check for utf8 BOM and skip it when it exists
            if (data.Length >= 3 && data[0] == 0xef && data[1] == 0xbb && data[2] == 0xbf)
            {
                // With the mark present decoding starts at offset 3, so for the bytes EF BB BF 41
                // only the last byte is decoded; arrays shorter than three bytes are decoded
                // whole.
                contents = TextConverter.Encoding.GetString(data, 3, data.Length - 3);
            }
            else
            {
                contents = TextConverter.Encoding.GetString(data);
            }

            return contents;
        }
    }
}
