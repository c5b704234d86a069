/*
 * Serialises values through a BinaryWriter into one pooled buffer taken from Global.BufferManager,
 * for building network payloads. Each Add call appends the value's bytes at the stream position.
 * GetBytes copies everything written so far into a second pooled buffer that the caller owns, and
 * Dispose gives the working buffer back. The MemoryStream is fixed over the pooled array, so total
 * output is capped by that array's length.
 */
using System;
using System.IO;
using BelnoFen.GameEngine.Common.Extensions;
using BelnoFen.GameEngine.Common.Primitives;
using BelnoFen.GameEngine.Common.Utils;
using BelnoFen.GameEngine.Common.Xml;
using Lidgren.Network;
using Vector3 = BelnoFen.GameEngine.Common.Primitives.Vector3;

namespace BelnoFen.GameEngine.Common.DataStructures
{
    public class BytesList : IDisposable
    {
        /// <summary>
        /// Every instance takes a buffer of this size, so when Global.BufferManager was built by
        /// CreateBufferManager with a smaller maximum segment size, the constructor throws.
        /// </summary>
        public static int DefaultBufferSize = 524288;

        private readonly MemoryStream stream;

        private readonly BinaryWriter writer;

        private byte[] buffer;

        private ByteArraySegment bufferSegment;

        private bool isDisposed;

        public BytesList()
        {
            this.bufferSegment = Global.BufferManager.TakeBuffer(DefaultBufferSize);
            this.buffer = bufferSegment.Data;

            this.stream = new MemoryStream(this.buffer);
            this.writer = new BinaryWriter(this.stream);
        }

        /// <summary>
        /// Returns the pooled buffer if the owner never called Dispose.
        /// </summary>
        ~BytesList()
        {
            this.Dispose();
        }

        public void Add(byte singleByte)
        {
            this.writer.Write(singleByte);
        }

        public void Add(double value)
        {
            this.writer.Write(value);
        }

        public void Add(float value)
        {
            // The float is written as the UIntValue of a SingleUIntUnion, four bytes through the
            // uint overload.
            var union = new SingleUIntUnion { SingleValue = value };
            this.writer.Write(union.UIntValue);
        }

        public void Add(sbyte singleSignedByte)
        {
            this.writer.Write(singleSignedByte);
        }

        public void Add(byte[] bytes)
        {
            // Writes the raw bytes with no length prefix, so the reader must know the count by
            // other means.
            this.writer.Write(bytes);
        }

        public void Add(uint value)
        {
            this.writer.Write(value);
        }

        public void Add(ushort value)
        {
            this.writer.Write(value);
        }

        public void Add(bool value)
        {
            this.writer.Write(value);
        }

        public void Add(int value)
        {
            this.writer.Write(value);
        }

        public void Add(short value)
        {
            this.writer.Write(value);
        }

        public void Add(long value)
        {
            this.writer.Write(value);
        }

        public void Add(ulong value)
        {
            this.writer.Write(value);
        }

        public void Add(string str)
        {
            // TextConverter.WriteString decides the string layout.
            TextConverter.WriteString(this.writer, str);
        }

        public void Add(Vector2F vector2)
        {
            // Goes through the Add overloads that match the field types, whereas the Vector3
            // overload writes through the writer directly.
            Add(vector2.X);
            Add(vector2.Y);
        }

        public void Add(Vector3 vec)
        {
            this.writer.Write(vec.X);
            this.writer.Write(vec.Y);
            this.writer.Write(vec.Z);
        }

        public void Add(DateTime dateTime)
        {
            // ToBinary packs the ticks and the kind into one long, eight bytes.
            Add(dateTime.ToBinary());
        }

        public void Add(TimeSpan timeSpan)
        {
            Add(timeSpan.Ticks);
        }

        public void Add(XmlTypeId xmlTypeId)
        {
            Add(xmlTypeId.ID);
        }

        public void Add(PointByte point)
        {
            Add(point.X);
            Add(point.Y);
        }

        public void Add(Vector2Ushort vector)
        {
            this.writer.Write(vector.X);
            this.writer.Write(vector.Y);
        }

        public void Add(Vector2D vector)
        {
            this.writer.Write(vector.X);
            this.writer.Write(vector.Y);
        }

        public void Add(ByteArraySegment segment)
        {
            // Only the first Length bytes are written, not the whole array.
            this.AddBytesRange(segment.Data, 0, segment.Length);
        }

        public void AddBytesRange(byte[] bytes, int index, int count)
        {
            this.writer.Write(bytes, index, count);
        }

        public void AddInt29(int value)
        {
            // Reinterprets the int as uint, so negative values are encoded as large unsigned ones.
            this.AddUInt29((uint)value);
        }

        public void AddUInt29(uint value)
        {
            UInt29Helper.WriteUInt29(this.writer, value);
        }

        public void Dispose()
        {
            if (this.isDisposed)
            {
                return;
            }

            // Set first so that a second Dispose, or the finalizer after an explicit Dispose, does
            // nothing.
            this.isDisposed = true;
            this.stream.Dispose();
            this.writer.Close();
            // ReturnBuffer resets bufferSegment to Empty; buffer is nulled to drop the last
            // reference to the pooled array.
            Global.BufferManager.ReturnBuffer(ref bufferSegment);
            this.buffer = null;

            GC.SuppressFinalize(this);
        }

        public ByteArraySegment GetBytes()
        {
            // Position is never reset, so each call returns everything written since construction.
            // After Add(int) and Add(long) it is 12, TakeBuffer(12) yields a 16-byte array, and
            // the result has Length 12.
            var bytesCount = (int)this.stream.Position;
            if (bytesCount == 0)
            {
                // When nothing has been written the result is Empty, which needs no returning.
                return ByteArraySegment.Empty;
            }

            var returnedBufferSegment = Global.BufferManager.TakeBuffer(bytesCount);
            Buffer.BlockCopy(this.buffer, 0, returnedBufferSegment.Data, 0, bytesCount);
            return new ByteArraySegment(returnedBufferSegment.Data, bytesCount);
        }
    }
}
