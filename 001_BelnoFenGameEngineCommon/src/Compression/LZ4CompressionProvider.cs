/*
 * Identifies a compression provider by the name "LZ4" and keeps the maximum data packet size
 * passed in at construction.
 */
namespace BelnoFen.GameEngine.Common.Compression
{
    public partial class LZ4CompressionProvider : ICompressionProvider
    {
        private uint maxDataPacketSize;

        public LZ4CompressionProvider(uint maxDataPacketSize)
        {
            this.maxDataPacketSize = maxDataPacketSize;
        }

        public string Name => "LZ4";
    }
}
