/*
 * Four-dimensional vector of floats, X, Y, Z then W, built from an XmlVector4.
 */
namespace BelnoFen.GameEngine.Common.Primitives
{
    public struct Vector4
    {
        public readonly float X;

        public readonly float Y;

        public readonly float Z;

        public readonly float W;

        public Vector4(float x, float y, float z, float w)
        {
            this.X = x;
            this.Y = y;
            this.Z = z;
            this.W = w;
        }
    }
}
