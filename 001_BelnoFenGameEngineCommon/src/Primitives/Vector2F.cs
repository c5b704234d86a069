/*
 * Two-dimensional vector of floats, X then Y, the order BytesList writes and BinaryReaderWrapper reads.
 */
namespace BelnoFen.GameEngine.Common.Primitives
{
    public struct Vector2F
    {
        public readonly float X;

        public readonly float Y;

        public Vector2F(float x, float y)
        {
            this.X = x;
            this.Y = y;
        }
    }
}
