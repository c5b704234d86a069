/*
 * Two-dimensional vector of ints, X then Y, the order BinaryReaderWrapper reads.
 */
namespace BelnoFen.GameEngine.Common.Primitives
{
    public struct Vector2Int
    {
        public readonly int X;

        public readonly int Y;

        public Vector2Int(int x, int y)
        {
            this.X = x;
            this.Y = y;
        }
    }
}
