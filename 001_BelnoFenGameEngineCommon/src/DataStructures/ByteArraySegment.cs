/*
 * Pairs a possibly longer byte array with the count of meaningful bytes at its start; the buffer
 * pool hands these out and takes them back.
 */
using System;

namespace BelnoFen.GameEngine.Common.DataStructures
{
    public struct ByteArraySegment
    {
        /// <summary>
        /// Static fields initialise in textual order, so Empty is built while EmptyArray is still
        /// null; the Data fallback is what makes Empty, and default instances, yield a zero-length
        /// array.
        /// </summary>
        public static readonly ByteArraySegment Empty = new ByteArraySegment(EmptyArray, 0);

        private static readonly byte[] EmptyArray = new byte[0];

        public readonly int Length;

        private readonly byte[] data;

        public ByteArraySegment(byte[] data, int length)
        {
            this.data = data;
            this.Length = length;
        }

        public byte[] Data => this.data ?? EmptyArray;

        /// <summary>
        /// Copies just the first Length bytes into a new, unpooled array.
        /// </summary>
        public byte[] CloneDataWithExactSize()
        {
            var clone = new byte[this.Length];
            Buffer.BlockCopy(this.Data, 0, clone, 0, this.Length);
            return clone;
        }

        [Obsolete("Use Global.BufferManager.ReturnBuffer instead.")]
        public void Dispose(ref ByteArraySegment dataArraySegment)
        {
            Global.BufferManager.ReturnBuffer(ref dataArraySegment);
        }
    }
}
