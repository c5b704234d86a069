/*
 * Identifies a compression provider by the name "LZ4" and keeps the maximum data packet size
 * passed in at construction.
 * Compresses and decompresses with K4os' LZ4Pickler, whose output carries the original size, so
 * Decompress refuses data that would unpack to more than the maximum data packet size.
 */
namespace BelnoFen.GameEngine.Common.Compression
{
    using System;

    using K4os.Compression.LZ4;

    public partial class LZ4CompressionProvider : ICompressionProvider
    {
        private uint maxDataPacketSize;

        public LZ4CompressionProvider(uint maxDataPacketSize)
        {
            this.maxDataPacketSize = maxDataPacketSize;
        }

        public string Name => "LZ4";

        public byte[] Compress(byte[] data)
        {
            return LZ4Pickler.Pickle(data);
        }

        /// <summary>
        /// Reads the unpacked size from the pickle header first and throws when it is over the
        /// maximum data packet size, before any output is allocated.
        /// </summary>
        public byte[] Decompress(byte[] data)
        {
            var size = LZ4Pickler.UnpickledSize(data);
            if (size > this.maxDataPacketSize)
            {
                throw new Exception($"Max dataPacket size exceeded: {size} > {this.maxDataPacketSize}");
            }

            return LZ4Pickler.Unpickle(data);
        }
    }
}
