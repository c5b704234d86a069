/*
 * Two-dimensional vector of doubles, X then Y, the order BytesList writes and BinaryReaderWrapper reads.
 */
namespace BelnoFen.GameEngine.Common.Primitives
{
    public struct Vector2D
    {
        public readonly double X;

        public readonly double Y;

        public Vector2D(double x, double y)
        {
            this.X = x;
            this.Y = y;
        }
    }
}
