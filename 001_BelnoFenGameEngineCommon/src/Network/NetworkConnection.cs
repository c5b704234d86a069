namespace BelnoFen.GameEngine.Common.Network
{
    using System;
    using System.IO;
    using System.Linq;
    using System.Net.Sockets;
    using BelnoFen.GameEngine.Common.Compression;
    using BelnoFen.GameEngine.Common.Cryptography;
    using BelnoFen.GameEngine.Common.DataStructures;
    using BelnoFen.GameEngine.Common.Extensions;
    using BelnoFen.GameEngine.Common.Logging;
    using BelnoFen.GameEngine.Common.Primitives;

    public abstract class NetworkConnection : INetworkConnection, IDisposable
    {
        private const int DropMeasurementsCountHalf = 2;

        private const int MinimalMeasurementsCount = 7;

        private readonly CycledArrayStorage<double> lastLatencyRoundtripStorage =
            new CycledArrayStorage<double>(capacity: 40);

        private ICryptoProvider cryptoProvider;

        private double latencyRoundtripLastSeconds;

        private Socket socket;

        /// <summary>
        /// Initializes a new instance of the <see cref="NetworkConnection"/> class.
        /// </summary>
        protected NetworkConnection()
        {
            this.LatencyRoundtripAverageSeconds = 0;
            this.LatencyRoundtripGameSeconds = 0;
        }

        /// <summary>
        /// Finalizes an instance of the <see cref="NetworkConnection"/> class.
        /// </summary>
        ~NetworkConnection()
        {
            this.Dispose();
        }

        /// <summary>
        /// Gets the binary reader.
        /// </summary>
        public BinaryReader BinaryReader { get; private set; }

        /// <summary>
        /// Gets the client address (in the form "ip:port").
        /// </summary>
        public string ClientAddress { get; protected set; }

        public ICompressionProvider CompressionProvider { get; set; }

        public ICryptoProvider CryptoProvider
        {
            get => this.cryptoProvider;
            set
            {
                if (this.cryptoProvider == value)
                {
                    return;
                }

                this.cryptoProvider?.Dispose();
                this.cryptoProvider = value;
            }
        }

        public bool IsDisposed { get; private set; }

        /// <summary>
        /// Gets a value indicating whether the latency is measured (based on minimal measurements count).
        /// </summary>
        public bool IsLatencyMeasured { get; private set; }

        /// <summary>
        /// Gets or sets a value indicating whether is receiving DataPacket.
        /// </summary>
        public bool IsReceivingDataPacket { get; set; }

        /// <summary>
        /// Gets LatencyMeasurementsCount.
        /// </summary>
        public ushort LatencyMeasurementsCount => (ushort)this.lastLatencyRoundtripStorage.Count;

        /// <summary>
        /// Gets the latencyRoundtrip.
        /// </summary>
        public double LatencyRoundtripAverageSeconds { get; private set; }

        /// <summary>
        /// Gets the latency roundtrip in seconds used on the game host side.
        /// </summary>
        public double LatencyRoundtripGameSeconds { get; private set; }

        /// <summary>
        /// Gets or sets the latency roundtrip last.
        /// </summary>
        public double LatencyRoundtripLastSeconds
        {
            get => this.latencyRoundtripLastSeconds;

            set
            {
                if (double.IsNaN(value) || double.IsInfinity(value) || (value < 0))
                {
                    Global.Logger.Write("Latency roundtrip last is wrong: " + value, LogSeverity.Error);
                    value = 0;
                }

                this.latencyRoundtripLastSeconds = value;
                this.lastLatencyRoundtripStorage.Add(value);
                this.UpdateLatencyStats();
            }
        }

        /// <summary>
        /// Gets the local network address.
        /// </summary>
        public string LocalAddress { get; private set; }

        public MemoryStream MemoryStream { get; private set; }

        /// <summary>
        /// Gets or sets the receive event arguments.
        /// </summary>
        public SocketAsyncEventArgs ReceiveEventArgs { get; set; }

        /// <summary>
        /// Gets the size of the receiving DataPacket.
        /// </summary>
        public DataPacketSize ReceivingDataPacketSize { get; internal set; }

        /// <summary>
        /// Gets the connected socket.
        /// </summary>
        public Socket Socket
        {
            get => this.socket;
            private set
            {
                this.socket = value;
                if (value != null)
                {
                    if (value.RemoteEndPoint != null)
                    {
                        this.ClientAddress = value.RemoteEndPoint.ToString();
                    }

                    if (value.LocalEndPoint != null)
                    {
                        this.LocalAddress = value.LocalEndPoint.ToString();
                    }
                }
                else
                {
                    this.ClientAddress = "unknown";
                    this.LocalAddress = "unknown";
                }
            }
        }

        public void ClearLatencyStats()
        {
            this.lastLatencyRoundtripStorage.Clear();
            this.LatencyRoundtripGameSeconds = 0;
            this.IsLatencyMeasured = false;

            Global.Logger.Write("Latency stats cleared", LogSeverity.Informational);
        }

        /// <summary>Performs application-defined tasks associated with
        /// releasing, releasing, or resetting unmanaged resources.</summary>
        public void Dispose()
        {
            if (this.IsDisposed)
            {
                return;
            }

            this.IsDisposed = true;
            this.Socket = null;
            this.CryptoProvider?.Dispose();
            this.CompressionProvider = null;
            this.BinaryReader?.Close();
            this.BinaryReader = null;
            this.MemoryStream?.Dispose();
            this.MemoryStream = null;

            this.OnDispose();

            GC.SuppressFinalize(this);
        }

        public void Init(Socket socket, uint defaultCapacity)
        {
            this.Socket = socket;
            this.InitWithoutSocket(defaultCapacity);
        }

        public void InitWithoutSocket(uint defaultCapacity)
        {
            this.IsReceivingDataPacket = false;
            this.MemoryStream = new MemoryStream((int)defaultCapacity);
            this.BinaryReader = new BinaryReader(input: this.MemoryStream);
            this.CryptoProvider = EmptyCryptoProvider.Instance;
            this.LatencyRoundtripAverageSeconds = 0;
            this.LatencyRoundtripGameSeconds = 0;
        }

        /// <summary>
        /// Returns a string that represents the current object.
        /// </summary>
        /// <returns>
        /// A string that represents the current object.
        /// </returns>
        public override string ToString()
        {
            return this.ClientAddress;
        }

        protected virtual void OnDispose()
        {
        }

        /// <summary>
        /// Updated LatencyRoundtripAverageSeconds and LatencyRoundtripGameSeconds.
        /// LatencyRoundtripAverageSeconds is the average value not taking into account lagspikes.
        /// LatencyRoundtripGameSeconds is the value which represents the max latency, but with dropping the lagspikes. 
        /// </summary>
        private void UpdateLatencyStats()
        {
            var n = this.lastLatencyRoundtripStorage.Count;
            if (n < MinimalMeasurementsCount)
            {
                // not enough measurements
                this.LatencyRoundtripAverageSeconds = this.lastLatencyRoundtripStorage.CalcMean(el => el);
                this.LatencyRoundtripGameSeconds = this.LatencyRoundtripAverageSeconds;
            }
            else
            {
                var sortedMeasurements =
                    this.lastLatencyRoundtripStorage.CurrentEntries
                        .OrderBy(time => time)
                        .Skip(DropMeasurementsCountHalf)
                        .Take(n - DropMeasurementsCountHalf * 2)
                        .ToList();

                n = sortedMeasurements.Count;
                if (n == 0)
                {
                    return;
                }

                var measurementsSum = sortedMeasurements.Sum();
                var average = measurementsSum / n;
                var max = sortedMeasurements.Max(el => el);

                var latencyGameSeconds = average + (0.75 * (max - average));
                latencyGameSeconds = Math.Min(latencyGameSeconds, max * 1.1);

                this.LatencyRoundtripAverageSeconds = average;
                this.LatencyRoundtripGameSeconds = latencyGameSeconds;
                this.IsLatencyMeasured = true;
            }
        }
    }
}
