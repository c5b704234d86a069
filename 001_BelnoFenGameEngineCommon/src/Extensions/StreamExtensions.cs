/*
 * Copies and reads streams through pooled buffers from Global.BufferManager instead of new arrays.
 * CopyTo either pumps until the input ends or, given a known length, pre-sizes the output and
 * demands exactly that many bytes, over as many reads as the input takes. The ReadAllBytes overloads collect input into a pooled memory
 * stream and return an array from it, while ReadAllBytesToBuffer hands the pooled stream to the
 * caller, who must dispose it.
 */
using System;
using System.IO;
using BelnoFen.GameEngine.Common.DataStructures;

namespace BelnoFen.GameEngine.Common.Extensions
{
    public static class StreamExtensions
    {
        private const int DefaultBufferSize = 65_536;

        /// <summary>
        /// The pooled stream cannot grow, so without a known length ReadAllBytes sizes it like
        /// DataPacket.ToBytes does an encrypted or compressed packet, which holds any packet up to
        /// the packet limits.
        /// </summary>
        private const int UnknownLengthBufferSize = 256 * 1024;

        /// <param name="knownLength">
        /// If the stream length is known - the buffer will be preallocated at first which will allow to reduce
        /// the number of reallocation and copying operations
        /// </param>
        public static void CopyTo(this Stream input, Stream output, long? knownLength)
        {
            // The pooled buffer is returned in the finally block on every path, including the
            // early return and the short-input exception.
            var bufferSegment = Global.BufferManager.TakeBuffer(DefaultBufferSize);

            try
            {
                var buffer = bufferSegment.Data;
                // Without a known length, copying runs until Read returns 0, and the output is
                // never resized.
                if (!knownLength.HasValue)
                {
                    int read;
                    while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        output.Write(buffer, 0, read);
                    }

                    return;
                }

                var remaining = knownLength.Value;
                output.SetLength(remaining);

                var position = 0;
                var sizeRequested = buffer.Length;

                while (true)
                {
                    // With 100,000 bytes known and a 65,536-byte buffer, the first pass reads
                    // 65,536 bytes, the second is cut to 34,464, and the third has size 0 and
                    // stops.
                    var requestedNextBufferEndOffset = position + sizeRequested;

                    if (requestedNextBufferEndOffset > remaining)
                    {
                        // this is the last buffer
                        sizeRequested = (int)(remaining - position);
                        requestedNextBufferEndOffset = position + sizeRequested;
                    }

                    if (sizeRequested == 0)
                    {
                        break;
                    }

                    var read = input.Read(
                        buffer,
                        0,
                        sizeRequested);

                    // A read may return fewer bytes than requested; only the end of the input
                    // before knownLength throws, and bytes past knownLength are left unread.
                    if (read == 0)
                    {
                        throw new Exception("There are not enough bytes in the input stream");
                    }

                    position += read;

                    output.Write(buffer, 0, read);
                }
            }
            finally
            {
                Global.BufferManager.ReturnBuffer(ref bufferSegment);
            }
        }

        public static byte[] ReadAllBytes(this BinaryReader reader, int? knownLength = null)
        {
            // Everything the reader yields is collected until Read returns 0, and the copy of the
            // written part is what outlives the using block that disposes the pooled stream.
            using (var m = Global.BufferManager.CreateMemoryStream(knownLength ?? UnknownLengthBufferSize))
            {
                var stream = m.Stream;

                if (knownLength.HasValue)
                {
                    // A known length is applied to the stream before reading, as in the Stream
                    // overload.
                    stream.SetLength(knownLength.Value);
                }

                var buffer = new byte[DefaultBufferSize];
                int read;
                while ((read = reader.Read(buffer, 0, buffer.Length)) != 0)
                {
                    stream.Write(buffer, 0, read);
                }

                return m.GetWrittenDataBytes().CloneDataWithExactSize();
            }
        }

        public static byte[] ReadAllBytes(this Stream inputStream, int? knownLength = null)
        {
            // A known length also sizes the pooled buffer; otherwise 256 KB are requested.
            using (var m = Global.BufferManager.CreateMemoryStream(
                knownLength ?? UnknownLengthBufferSize))
            {
                var stream = m.Stream;

                if (knownLength.HasValue)
                {
                    stream.SetLength(knownLength.Value);
                }

                var buffer = new byte[DefaultBufferSize];
                int read;
                while ((read = inputStream.Read(buffer, 0, buffer.Length)) != 0)
                {
                    stream.Write(buffer, 0, read);
                }

                return m.GetWrittenDataBytes().CloneDataWithExactSize();
            }
        }

        /// <summary>
        /// Note: requires manual disposal of the returned buffer memory stream.
        /// </summary>
        public static BufferMemoryStream ReadAllBytesToBuffer(this Stream inputStream,
                                                              int? knownLength = null)
        {
            // The stream is filled as in ReadAllBytes but is not wrapped in a using block, so it
            // is still open when returned.
            var bufferMemoryStream =
                Global.BufferManager.CreateMemoryStream(knownLength ?? DefaultBufferSize);
            var stream = bufferMemoryStream.Stream;
            if (knownLength.HasValue)
            {
                stream.SetLength(knownLength.Value);
            }

            var buffer = new byte[DefaultBufferSize];
            int read;
            try
            {
                while ((read = inputStream.Read(buffer, 0, buffer.Length)) != 0)
                {
                    stream.Write(buffer, 0, read);
                }
            }
            catch
            {
                // A failed read gives the pooled stream back before the error goes on.
                bufferMemoryStream.Dispose();
                throw;
            }

            return bufferMemoryStream;
        }
    }
}
