/*
 * Point of two bytes, X then Y, the order BytesList writes and BinaryReaderWrapper reads.
 */
namespace BelnoFen.GameEngine.Common.Primitives
{
    public struct PointByte
    {
        public readonly byte X;

        public readonly byte Y;

        public PointByte(byte x, byte y)
        {
            this.X = x;
            this.Y = y;
        }
    }
}
