/*
 * Wraps a pooled array from Global.BufferManager in a MemoryStream so data can be written without
 * a fresh allocation, then hands out the written part as a ByteArraySegment. Dispose closes the
 * stream and returns the array to the pool, so the segment from GetWrittenDataBytes must be used
 * or copied before then.
 */
using System;
using System.IO;

namespace BelnoFen.GameEngine.Common.DataStructures
{
    public struct BufferMemoryStream : IDisposable
    {
        private ByteArraySegment buffer;

        private bool isDisposed;

        public BufferMemoryStream(int bufferSize)
        {
            this.buffer = Global.BufferManager.TakeBuffer(bufferSize);
            // The stream spans the whole pooled array, which may be longer than bufferSize after
            // rounding up, and it cannot grow past that array.
            this.Stream = new MemoryStream(this.buffer.Data);
            this.isDisposed = false;
        }

        public byte[] Data => this.buffer.Data;

        public MemoryStream Stream { get; }

        public void Dispose()
        {
            if (this.isDisposed)
            {
                return;
            }

            this.isDisposed = true;
            this.Stream.Close();
            Global.BufferManager.ReturnBuffer(ref this.buffer);
        }

        public ByteArraySegment GetWrittenDataBytes()
        {
            if (this.isDisposed)
            {
                throw new Exception("The stream is disposed");
            }

            this.Stream.Flush();
            // Shares the pooled array, with Length set to the number of bytes written so far.
            return new ByteArraySegment(this.buffer.Data, (int)this.Stream.Position);
        }
    }
}
