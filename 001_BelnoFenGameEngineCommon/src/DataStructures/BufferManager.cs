/*
 * Pools byte arrays in power-of-two buckets so network code can reuse buffers instead of
 * allocating new ones. TakeBuffer rounds a request up to the next power of two, pops an array from
 * the matching bucket or allocates one on a miss, and wraps it in a ByteArraySegment whose Length
 * is the size asked for. ReturnBuffer pushes the array back by its real length and clears the
 * caller's reference. Buckets are ThreadSafeStack instances, so several threads may take and
 * return at once. A taken array should be returned once and not used afterwards.
 */
using System;

namespace BelnoFen.GameEngine.Common.DataStructures
{
    public abstract class BufferManager
    {
        /// <summary>
        /// Returns a buffer to the pool (if the policy allows it) and set the
        /// reference to "buffer" to be null.
        /// </summary>
        /// <param name="buffer">The buffer to return.</param>
        public abstract void ReturnBuffer(ref ByteArraySegment buffer);

        /// <summary>
        /// Gets a buffer from the buffer manager. If no sufficiently
        /// large buffers are available, a new buffer is allocated.
        /// </summary>
        /// <param name="bufferSize">The requested buffer size.</param>
        /// <returns>A byte array that is at least "bufferSize" bytes in length.</returns>
        public abstract ByteArraySegment TakeBuffer(int bufferSize);

        /// <summary>
        /// Creates a new BufferManager.
        /// </summary>
        /// <example>
        /// <code>BufferManager bm = BufferManager.CreateBufferManager(1024 * 1024, 4096);</code>
        /// </example>
        /// <param name="maxBufferPoolSize">The maximum buffer pool size.</param>
        /// <param name="maxBufferSegmentSize">The size of the largest buffer should be allocated</param>
        /// <returns>The BufferManager instance.</returns>
        public static BufferManager CreateBufferManager(long maxBufferPoolSize, int maxBufferSegmentSize)
        {
            // A negative maxBufferSegmentSize turns off the size limit in TakeBuffer.
            return new DefaultBufferManager(maxBufferPoolSize, maxBufferSegmentSize);
        }

        /// <summary>
        /// Clone data from source segment to the newly taken buffer.
        /// </summary>
        public ByteArraySegment CreateCopy(ByteArraySegment source)
        {
            // The copy's Length equals the source's, so it holds exactly source.Length meaningful
            // bytes even if its array is longer; the caller owns it and returns it to the pool
            // when done.
            var bufferSegment = TakeBuffer(source.Length);
            Buffer.BlockCopy(source.Data, 0, bufferSegment.Data, 0, source.Length);
            return bufferSegment;
        }

        /// <summary>
        /// Creates the memory stream. Note that stream sould be disposed 
        /// after its usage because it's using buffer-manager under the hood.
        /// </summary>
        /// <param name="bufferSize">Maximum size of the buffer</param>
        /// <returns>Memory stream</returns>
        public BufferMemoryStream CreateMemoryStream(int bufferSize)
        {
            // The stream takes its array from Global.BufferManager rather than from this instance,
            // and gives it back there on Dispose.
            return new BufferMemoryStream(bufferSize);
        }

        /// <summary>
        /// A buffer manager that pools buffers in power-of-two sized buckets.
        /// </summary>
        private class DefaultBufferManager : BufferManager
        {
            /// <summary>
            /// One stack per power of two: bucket i holds arrays at least 2^i bytes long, because
            /// ReturnBuffer files each array under the floor of log2 of its length.
            /// </summary>
            private readonly ThreadSafeStack<byte[]>[] buffers;
            private readonly int maximumSegmentSize;

            /// <summary>
            /// hits, miss and returns are counters updated by TakeBuffer and ReturnBuffer;
            /// maxBufferPoolSize is kept from the constructor.
            /// </summary>
            private uint hits;
            private uint miss;
            private long maxBufferPoolSize;
            private uint returns;

            public DefaultBufferManager(long maxBufferPoolSize, int maxBufferSegmentSize)
            {
                this.maxBufferPoolSize = maxBufferPoolSize;
                this.maximumSegmentSize = maxBufferSegmentSize;

                // one extra bucket for sizes rounded up past a non-power-of-two maximum
                var buffersCount = log2((uint)this.maximumSegmentSize) + 2;
                // For a 4096 maximum log2 gives 12, so there are 14 buckets (0 to 13); for 5000
                // log2 is still 12, but a 5000-byte request rounds to 8192, which needs index 13.
                this.buffers = new ThreadSafeStack<byte[]>[buffersCount];

                for (int i = 0; i < buffersCount; i++)
                {
                    // 20 is only the starting capacity of each stack; it grows as more arrays are
                    // returned.
                    this.buffers[i] = new ThreadSafeStack<byte[]>(20);
                }
            }

            public override void ReturnBuffer(ref ByteArraySegment buffer)
            {
                var d = buffer.Data;
                var length = (uint)d.Length;

                // log2(0) is -1, which would index outside the bucket array, so zero-length arrays
                // such as the one behind ByteArraySegment.Empty are never pooled.
                if (length < 1)
                {
                    // we also cannot return empty arrays to the buffer manager
                    buffer = ByteArraySegment.Empty;
                    return;
                }

                // Floor of log2: a 3000-byte array goes to bucket 11 (2048), so any request mapped
                // there still gets at least 2048 bytes; arrays from TakeBuffer are powers of two
                // and land back in the bucket they came from.
                var index = log2(length);
                this.buffers[index].Push(d);
                // Clearing through ref stops the caller from reading an array that another taker
                // may already have popped.
                buffer = ByteArraySegment.Empty;
                this.returns++;
            }

            public override ByteArraySegment TakeBuffer(int bufferSize)
            {
                if (bufferSize < 0)
                {
                    throw new Exception("Incorrect buffer size requested: " + bufferSize);
                }

                // A negative maximum skips this check.
                if (this.maximumSegmentSize >= 0
                    && bufferSize > this.maximumSegmentSize)
                {
                    throw new Exception("Too big buffer size requested: " + bufferSize);
                }

                // The requested size is kept as the segment Length, while the array itself may be
                // larger.
                var length = bufferSize;
                // this will make it return one of the null buffers
                if (bufferSize < 1)
                {
                    bufferSize = 1;
                }

                // Example: 3000 rounds to 4096, log2 gives bucket 12, and a miss allocates a
                // 4096-byte array returned with Length 3000; a request of 0 becomes a 1-byte array
                // from bucket 0 with Length 0.
                bufferSize = RoundUpPowerOfTwo(bufferSize);
                var index = log2((uint)bufferSize);
                // Pop yields null on an empty stack, which counts as a miss.
                var b = this.buffers[index].Pop();
                if (b != null)
                {
                    this.hits++;
                    return new ByteArraySegment(b, length);
                }

                this.miss++;
                return new ByteArraySegment(new byte[bufferSize], length);
            }

            /// <summary>
            /// Integer floor of log2 by binary search over the bit width, shifting by 16, 8, 4, 2
            /// and 1 whenever the value is at least that power. For 4096 it shifts by 8 (n=16,
            /// r=8), then by 4 (n=1, r=12), and returns 12; for 0 it returns -1.
            /// </summary>
            private static int log2(uint n)
            {
                var r = 0;

                if (n >= 65536)
                {
                    // 2^16
                    n >>= 16;
                    r += 16;
                }

                if (n >= 256)
                {
                    // 2^8
                    n >>= 8;
                    r += 8;
                }

                if (n >= 16)
                {
                    // 2^4
                    n >>= 4;
                    r += 4;
                }

                if (n >= 4)
                {
                    // 2^2
                    n >>= 2;
                    r += 2;
                }

                if (n >= 2)
                {
                    // 2^1
                    r++;
                }

                if (n != 0)
                {
                    return r;
                }

                return -1;
            }

            /// <summary>
            /// Copies the highest set bit of v-1 into every lower bit, then adds one: 3000 becomes
            /// 2999, then 4095, then 4096. An exact power such as 4096 maps to itself, and 1 maps
            /// to 1.
            /// </summary>
            private static int RoundUpPowerOfTwo(int v)
            {
                v--;
                v |= v >> 1;
                v |= v >> 2;
                v |= v >> 4;
                v |= v >> 8;
                v |= v >> 16;
                v++;
                return v;
            }
        }
    }
}
