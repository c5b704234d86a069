/*
 * Sends a block of test bytes together with a checksum so the receiver can confirm they arrived
 * intact. Serialize writes the checksum, a uint length and then the bytes. The reader constructor
 * reads them, recomputes the checksum over the received bytes, and throws when the two values
 * differ.
 */
using System;
using System.Reflection;
using BelnoFen.GameEngine.Common.Commands;
using BelnoFen.GameEngine.Common.DataStructures;
using BelnoFen.GameEngine.Common.Network;

namespace BelnoFen.GameEngine.Common.Commands.Implementation.Core
{
    [Obfuscation(Exclude = true, ApplyToMembers = false)]
    public class CommandNetworkTest : BaseCommand<CommandNameCore>
    {
        public readonly uint Checksum;

        public readonly byte[] Data;

        public CommandNetworkTest(byte[] data)
            : base(CommandNameCore.NetworkTest)
        {
            this.Data = data;
            this.Checksum = this.CalculateChecksum(data);
        }

        public CommandNetworkTest(DataPacket dataPacket, BinaryReaderWrapper reader)
            : base(dataPacket, reader)
        {
            this.Checksum = reader.ReadUInt32();
            uint count = reader.ReadUInt32();
            // The uint length is cast to int for ReadBytes.
            this.Data = reader.ReadBytes((int)count);
            var checksum = this.CalculateChecksum(this.Data);
            if (this.Checksum != checksum)
            {
                throw new Exception("Checksum wrong for Data length: " + this.Data.Length);
            }
        }

        protected override void Serialize(BytesList data)
        {
            data.Add(this.Checksum);
            data.Add((uint)this.Data.Length);
            data.Add(this.Data);
        }

        private uint CalculateChecksum(byte[] data)
        {
            uint checksum = 0;
            for (var i = 0; i < data.Length; i++)
            {
                checksum += data[i];
            }

            // Each byte is added into a uint, then Int32.MaxValue is subtracted with unsigned
            // wraparound. For example, bytes 1, 2 and 3 sum to 6, which becomes 2147483655.
            return checksum - Int32.MaxValue;
        }
    }
}
