/*
 * Two-dimensional vector of ushorts, X then Y, the order BytesList writes and BinaryReaderWrapper reads.
 */
namespace BelnoFen.GameEngine.Common.Primitives
{
    public struct Vector2Ushort
    {
        public readonly ushort X;

        public readonly ushort Y;

        public Vector2Ushort(ushort x, ushort y)
        {
            this.X = x;
            this.Y = y;
        }
    }
}
