/*
 * Three-dimensional vector of floats, X, Y then Z, the order BytesList writes and BinaryReaderWrapper reads.
 */
namespace BelnoFen.GameEngine.Common.Primitives
{
    public struct Vector3
    {
        public readonly float X;

        public readonly float Y;

        public readonly float Z;

        public Vector3(float x, float y, float z)
        {
            this.X = x;
            this.Y = y;
            this.Z = z;
        }
    }
}
