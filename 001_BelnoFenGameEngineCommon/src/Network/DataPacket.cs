/*
 * Builds and parses the wire form of a command: a size prefix, a fixed-length command header and a
 * body. A packet comes either from a serialized command or from received bytes through Parse, and
 * ToBytes turns it back into a pooled byte buffer. When the crypto provider is EmptyCryptoProvider
 * and no compression provider is given, the header and body go out as they are. Otherwise the
 * header and body are encrypted together and then compressed, and Parse undoes this in reverse
 * order: decompress, then decrypt. Dispose returns body buffers taken from Global.BufferManager
 * and resets the body to empty.
 */
namespace BelnoFen.GameEngine.Common.Network
{
    using System;
    using System.IO;
    using System.Linq;
    using System.Text;
    using BelnoFen.GameEngine.Common.Commands;
    using BelnoFen.GameEngine.Common.Compression;
    using BelnoFen.GameEngine.Common.Cryptography;
    using BelnoFen.GameEngine.Common.DataStructures;
    using BelnoFen.GameEngine.Common.Helpers;
    using BelnoFen.GameEngine.Common.Logging;
    using BelnoFen.GameEngine.Common.Primitives;
    using BelnoFen.GameEngine.Common.Utils;

    /// <summary>
    /// Represents a data packet for contract responses and events.
    /// </summary>
    public class DataPacket : IDisposable
    {
        /// <summary>
        /// Body bytes without the header; every read and write uses buffer.Length rather than the
        /// array length.
        /// </summary>
        private ByteArraySegment buffer;

        /// <summary>
        /// Created lazily by DataReader and disposed by Dispose.
        /// </summary>
        private BinaryReaderWrapper dataReader;

        /// <summary>
        /// Initializes a new instance of the <see cref="DataPacket" /> class.
        /// </summary>
        /// <param name="header">The header.</param>
        /// <param name="buffer">The body.</param>
        /// <param name="isShouldReturnBuffer">Is the body should be returned to BufferManager?</param>
        public DataPacket(
            CommandHeader header,
            ByteArraySegment buffer,
            bool isShouldReturnBuffer)
        {
            // Decides whether Dispose hands the body back to Global.BufferManager; Parse passes
            // true only for a buffer it took from the pool.
            this.IsShouldReturnBuffer = isShouldReturnBuffer;
            this.buffer = buffer;
            this.Header = header;
            // Size counts the header plus the current body, so it must be computed after the body
            // is assigned.
            this.UpdateSize();
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="DataPacket" /> class.
        /// </summary>
        /// <param name="command">The network command.</param>
        public DataPacket(INetworkCommand command)
        {
            using (var bytesList = new BytesList())
            {
                // The command writes its fields into a BytesList; only a non-empty result is
                // marked to be returned to BufferManager on Dispose.
                command.SerializeCommand(bytesList);
                var buffer = bytesList.GetBytes();

                this.buffer = buffer;
                this.IsShouldReturnBuffer = buffer.Length > 0;
            }

            this.Header = CommandHeader.ForCommand(command.AbstractCommandName);
            // The new header's ID is copied back into the command before the command is disposed
            // below.
            command.ID = this.Header.ID;

            // command disposed at this stage because there is no need to preserve it
            command.Dispose();

            this.UpdateSize();
        }

        /// <summary>
        /// Finalizes an instance of the <see cref="DataPacket"/> class.
        /// </summary>
        ~DataPacket()
        {
            // A packet that is never disposed still releases its reader and body when it is
            // finalized.
            this.Dispose();
        }

        /// <summary>
        /// Gets the data Reader.
        /// </summary>
        public BinaryReaderWrapper DataReader
        {
            get
            {
                if (this.dataReader != null)
                {
                    return this.dataReader;
                }

                // An empty body yields the shared BinaryReaderWrapper.Empty, which is not cached,
                // so Dispose never disposes it.
                if (this.buffer.Length == 0)
                {
                    return BinaryReaderWrapper.Empty;
                }

                // The stream covers only the first Length bytes of the body, and the header is
                // excluded. The reader is cached, so later calls continue from the same position.
                var stream = new MemoryStream(this.buffer.Data, 0, this.buffer.Length, true);
                return this.dataReader = new BinaryReaderWrapper(stream);
            }
        }

        /// <summary>
        /// Gets the header.
        /// </summary>
        public CommandHeader Header { get; }

        /// <summary>
        /// Gets a value indicating whether the body should be returned to BufferManager.
        /// </summary>
        public bool IsShouldReturnBuffer { get; }

        public INetworkConnection NetworkConnection { get; set; }

        /// <summary>
        /// Gets the size of the packet.
        /// </summary>
        public DataPacketSize Size { get; private set; }

        /// <summary>
        /// Creates the new packet from serialized binary data.
        /// </summary>
        /// <param name="size">The size with the UDP header.</param>
        /// <param name="binaryData">The binary data.</param>
        public static DataPacket Parse(
            DataPacketSize size,
            ByteArraySegment binaryData,
            ICryptoProvider cryptoProvider,
            ICompressionProvider compressionProvider)
        {
            // On the plain path, binaryData holds the size prefix, header and body back to back,
            // so the header starts right after the prefix.
            if (cryptoProvider is EmptyCryptoProvider && compressionProvider == null)
            {
                // reading dataPacket header
                var header = new CommandHeader(binaryData.Data, size.SizeHeaderLength);

                // The size without its prefix covers the header plus the body, so subtracting the
                // header length leaves the body length.
                var bodyLength = (int)size.SizeWithoutLengthHeader - CommandHeader.Length;
                if (bodyLength == 0)
                {
                    // A header-only packet gets the empty segment and takes nothing from the pool.
                    return new DataPacket(header, ByteArraySegment.Empty, isShouldReturnBuffer: false);
                }

                var buffer = Global.BufferManager.TakeBuffer(bodyLength);
                // The body is copied into a pooled buffer past the prefix and the header, so the
                // packet does not depend on binaryData after this method returns.
                Buffer.BlockCopy(binaryData.Data, size.SizeHeaderLength + CommandHeader.Length, buffer.Data, 0, bodyLength);
                return new DataPacket(header, buffer, isShouldReturnBuffer: true);
            }

            // 1. decompression; skipping the size which is written to UDP header
            var input = new byte[size.SizeWithoutLengthHeader];
            // Everything after the size prefix is copied, because the header is inside the
            // encrypted or compressed block and cannot be read yet.
            Buffer.BlockCopy(
                src: binaryData.Data,
                srcOffset: size.SizeHeaderLength,
                dst: input,
                dstOffset: 0,
                count: (int)size.SizeWithoutLengthHeader);

            byte[] decryptSourceData;
            // Decompression comes first because Write compresses after encrypting.
            if (compressionProvider != null)
            {
                var decompressedData = compressionProvider.Decompress(input);

                if (Global.Logger.IsShouldWrite(LogSeverity.Verbose))
                {
                    Global.Logger.Write(
                        $"{compressionProvider} decompression: {decompressedData.Length} decompressed bytes <- {input.Length} compressed bytes",
                        LogSeverity.Verbose);
                }

                decryptSourceData = decompressedData;
            }
            else
            {
                decryptSourceData = input;
            }

            // 2. decryption
            byte[] decryptedData;
            try
            {
                decryptedData = cryptoProvider.Decrypt(decryptSourceData);
            }
            catch (Exception)
            {
                // The failure is logged with the provider name and the packet size, then rethrown
                // unchanged.
                Global.Logger.Write(
                    $"Decryption error ({cryptoProvider.Name}). DataPacket size: {size}.",
                    LogSeverity.Error);
                throw;
            }

            if (Global.Logger.IsShouldWrite(LogSeverity.Verbose))
            {
                // The 1024-byte limit applies to the data before decryption. Both sides are passed
                // through FilterText for logging.
                if (decryptSourceData.Length < 1024)
                {
                    Global.Logger.Write(
                        $"{cryptoProvider.Name} decryption:" + Environment.NewLine
                          + $"-- encrypted: {FilterText(decryptSourceData.ToText())}" + Environment.NewLine
                          + $"-- decrypted: {FilterText(decryptedData.ToText())}",
                        LogSeverity.Verbose);
                }
                else
                {
                    Global.Logger.Write(
                        cryptoProvider + " decryption: too long data, not logged",
                        LogSeverity.Verbose);
                }
            }

            // 3. get header
            var commandHeader = new CommandHeader(decryptedData, 0);

            // 4. create data packet without resending of DataSize header
            var commandDataClipped = decryptedData.Skip(CommandHeader.Length).ToArray();
            // The body is a fresh array rather than a pooled buffer, so it is not marked for
            // return.
            return new DataPacket(
                commandHeader,
                new ByteArraySegment(commandDataClipped, commandDataClipped.Length),
                isShouldReturnBuffer: false);
        }

        /// <summary>Performs application-defined tasks associated with
        /// releasing, releasing, or resetting unmanaged resources.</summary>
        public void Dispose()
        {
            this.dataReader?.Dispose();
            this.dataReader = null;

            if (this.IsShouldReturnBuffer)
            {
                // After this the body is set to Empty, so a later DataReader call returns the
                // empty reader.
                Global.BufferManager.ReturnBuffer(ref this.buffer);
            }

            this.buffer = ByteArraySegment.Empty;
            // An explicit Dispose skips the finalizer.
            GC.SuppressFinalize(this);
        }

        public string PrintData()
        {
            StringBuilder stringBuilder = new StringBuilder();

            int i;
            int length = this.buffer.Length;
            // At most the first 30 body bytes are listed, one per line; for example, byte value 7
            // at index 3 prints as "[03] 7".
            if (length > 30)
            {
                length = 30;
            }

            byte[] data = this.buffer.Data;

            for (i = 0; i < length; i++)
            {
                stringBuilder.AppendLine(string.Format("[{0:D2}] {1}", i, data[i]));
            }

            return stringBuilder.ToString();
        }

        /// <summary>
        /// Converts packet to the serialized byte array.
        /// </summary>
        public ByteArraySegment ToBytes(
            ICryptoProvider cryptoProvider,
            ICompressionProvider compressionProvider)
        {
            using (new DebugStopwatchSection("network_serialization_ms"))
            {
                // On the plain path the output length is known exactly. Encryption and compression
                // can change the length, so a 256 KiB starting capacity is used instead.
                var initialCapacity = cryptoProvider is EmptyCryptoProvider && compressionProvider == null
                                          ? (int)this.Size.SizeWithLengthHeader
                                          : 256 * 1024;
                using (var stream = Global.BufferManager.CreateMemoryStream(initialCapacity))
                using (var writer = new BinaryWriter(stream.Stream))
                {
                    this.Write(writer, cryptoProvider, compressionProvider);
                    // The stream position is the number of bytes written. They are copied into a
                    // pooled buffer of exactly that size, which the caller then owns; SendMessage
                    // returns it after copying.
                    var length = (int)stream.Stream.Position;

                    var buffer = Global.BufferManager.TakeBuffer(length);
                    Buffer.BlockCopy(stream.Data, 0, buffer.Data, 0, length);
                    return buffer;
                }
            }
        }

        /// <summary>
        /// Replaces each control character, including line breaks, with '?' so raw bytes can be
        /// logged as text.
        /// </summary>
        private static string FilterText(string text)
        {
            var result = new StringBuilder();
            foreach (var ch in text)
            {
                if (char.IsControl(ch))
                {
                    result.Append("?");
                    continue;
                }

                result.Append(ch);
            }

            return result.ToString();
        }

        private void UpdateSize()
        {
            this.Size = DataPacketSize.NewWithAddedSelfSize(CommandHeader.Length + this.buffer.Length);
        }

        private void Write(
            BinaryWriter writer,
            ICryptoProvider cryptoProvider,
            ICompressionProvider compressionProvider)
        {
            // Writes the size, header and body unchanged. This matches the plain path in Parse,
            // which reads the header right after the prefix.
            if (cryptoProvider is EmptyCryptoProvider && compressionProvider == null)
            {
                var size = this.Size;
                size.WriteTo(writer);
                this.Header.Write(writer);
                writer.Write(this.buffer.Data, 0, this.buffer.Length);
                return;
            }

            byte[] dataToSend;
            // Header and body are assembled into one array so they are encrypted as one block.
            using (var stream = new MemoryStream())
            using (var tempWriter = new BinaryWriter(stream))
            {
                this.Header.Write(tempWriter);

                // write data
                tempWriter.Write(this.buffer.Data, 0, this.buffer.Length);

                dataToSend = stream.ToArray();
            }

            // encrypt
            byte[] encrypted;
            using (new DebugStopwatchSection("network_encryption_ms"))
            {
                encrypted = cryptoProvider.Encrypt(dataToSend);
            }

            if (Global.Logger.IsShouldWrite(LogSeverity.Verbose))
            {
                if (encrypted.Length < 1024)
                {
                    Global.Logger.Write(
                        $"{cryptoProvider.Name} encryption:" + Environment.NewLine
                          + $"-- decrypted: {FilterText(dataToSend.ToText())}" + Environment.NewLine
                          + $"-- encrypted: {FilterText(encrypted.ToText())}",
                        LogSeverity.Verbose);
                }
                else
                {
                    Global.Logger.Write(
                        cryptoProvider + " encryption: too long...",
                        LogSeverity.Verbose);
                }
            }

            // Compression runs after encryption; Parse decompresses before decrypting.
            var preparedForSendingData = encrypted;

            // compress
            if (compressionProvider != null)
            {
                using (new DebugStopwatchSection("network_compression_ms"))
                {
                    var compressed = compressionProvider.Compress(preparedForSendingData);
                    // This log is written at Informational level on every compressed send, with no
                    // severity check.
                    Global.Logger.Write(
                        $"{compressionProvider} compression: {preparedForSendingData.Length} decompressed bytes -> {compressed.Length} compressed bytes",
                        LogSeverity.Informational);

                    preparedForSendingData = compressed;
                }
            }

            // generate packet size
            var finalSize = DataPacketSize.NewWithAddedSelfSize(preparedForSendingData.Length);
            finalSize.WriteTo(writer);

            writer.Write(preparedForSendingData);
        }
    }
}
