/*
 * Contract for one disposable connection: a reader over incoming data, compression and crypto
 * providers that can be replaced, and round-trip latency statistics with ClearLatencyStats to
 * clear them.
 */
namespace BelnoFen.GameEngine.Common.Network
{
    using System;
    using System.IO;
    using BelnoFen.GameEngine.Common.Compression;
    using BelnoFen.GameEngine.Common.Cryptography;

    public interface INetworkConnection : IDisposable
    {
        BinaryReader BinaryReader { get; }

        string ClientAddress { get; }

        ICompressionProvider CompressionProvider { get; set; }

        ICryptoProvider CryptoProvider { get; set; }

        bool IsDisposed { get; }

        bool IsLatencyMeasured { get; }

        /// <summary>
        /// Being a ushort, this count can never exceed 65535.
        /// </summary>
        ushort LatencyMeasurementsCount { get; }

        double LatencyRoundtripAverageSeconds { get; }

        double LatencyRoundtripGameSeconds { get; }

        // last round trip time in seconds
        double LatencyRoundtripLastSeconds { get; set; }

        void ClearLatencyStats();
    }
}
