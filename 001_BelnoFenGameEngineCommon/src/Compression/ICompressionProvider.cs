namespace BelnoFen.GameEngine.Common.Compression
{
    /// <summary>
    /// A named compression step over byte arrays, paired with its inverse.
    /// </summary>
    public interface ICompressionProvider
    {
        string Name { get; }

        byte[] Compress(byte[] data);

        byte[] Decompress(byte[] data);
    }
}
