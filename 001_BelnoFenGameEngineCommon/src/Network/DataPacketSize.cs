/*
 * Holds a packet's payload size together with the byte length of the UInt29 header that carries
 * it. On the wire the header stores the total including itself, so writing encodes
 * SizeWithLengthHeader and reading subtracts the header length again.
 */
namespace BelnoFen.GameEngine.Common.Network
{
    using System.IO;
    using BelnoFen.GameEngine.Common.Extensions;

    public struct DataPacketSize
    {
        public static readonly DataPacketSize Zero;

        private readonly uint size;

        private readonly byte sizeHeaderLength;

        public DataPacketSize(uint size, byte sizeHeaderLength)
            : this()
        {
            this.size = size;
            this.sizeHeaderLength = sizeHeaderLength;
        }

        public byte SizeHeaderLength => this.sizeHeaderLength;

        public uint SizeWithLengthHeader => this.size + this.sizeHeaderLength;

        public uint SizeWithoutLengthHeader => this.size;

        public static DataPacketSize NewWithAddedSelfSize(int size)
        {
            return NewWithAddedSelfSize((uint)size);
        }

        public static DataPacketSize NewWithAddedSelfSize(uint size)
        {
            // add double self size header length
            var sizeHeaderLength = UInt29Helper.GetUInt29Size(size);
            sizeHeaderLength = UInt29Helper.GetUInt29Size(size + sizeHeaderLength);

            return new DataPacketSize(size, sizeHeaderLength);
        }

        public static DataPacketSize Read(BinaryReader reader)
        {
            var sizeWithLengthHeader = UInt29Helper.ReadUInt29(reader);
            // The header length is derived from the decoded total, the same value the writer sized
            // it from.
            var sizeHeaderLength = UInt29Helper.GetUInt29Size(sizeWithLengthHeader);
            return new DataPacketSize(sizeWithLengthHeader - sizeHeaderLength, sizeHeaderLength);
        }

        public static DataPacketSize Read(byte[] data)
        {
            var sizeWithLengthHeader = UInt29Helper.ReadUInt29(data);
            var sizeHeaderLength = UInt29Helper.GetUInt29Size(sizeWithLengthHeader);
            return new DataPacketSize(sizeWithLengthHeader - sizeHeaderLength, sizeHeaderLength);
        }

        public override string ToString()
        {
            // A 2-byte header on a 300-byte payload prints as 2+300=302.
            return $"{this.SizeHeaderLength}+{this.SizeWithoutLengthHeader}={this.SizeWithLengthHeader}";
        }

        public void WriteTo(BinaryWriter writer)
        {
            UInt29Helper.WriteUInt29(writer, this.SizeWithLengthHeader);
        }
    }
}
