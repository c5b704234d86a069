/*
 * Wraps a BinaryReader over a stream and adds reads for enums, engine vectors and points, 29-bit
 * integers, text through TextConverter, and pooled byte segments. Disposal releases the reader,
 * after which reads fail because the reader field is null, and a finalizer calls the same Dispose.
 * A shared Empty instance over a zero-length stream is never disposed.
 */
using System;
using System.IO;
using BelnoFen.GameEngine.Common.Extensions;
using BelnoFen.GameEngine.Common.Primitives;
using BelnoFen.GameEngine.Common.Utils;

namespace BelnoFen.GameEngine.Common.DataStructures
{
    public class BinaryReaderWrapper : IDisposable
    {
        /// <summary>
        /// Any read from Empty reaches the end of the stream at once, which BinaryReader reports
        /// with EndOfStreamException.
        /// </summary>
        public static readonly BinaryReaderWrapper Empty = new BinaryReaderWrapper(new MemoryStream(new byte[0]));

        private BinaryReader binaryReader;

        private bool isDisposed;

        /// <summary>
        /// The reader takes over the given stream: disposing the wrapper disposes the BinaryReader,
        /// which closes that stream as well.
        /// </summary>
        public BinaryReaderWrapper(Stream memoryStream)
        {
            this.binaryReader = new BinaryReader(memoryStream);
        }

        ~BinaryReaderWrapper()
        {
            this.Dispose();
        }

        public void Dispose()
        {
            if (this.isDisposed)
            {
                return;
            }

            // Empty is checked by reference, so it keeps its reader even when disposed through a
            // using block.
            if (this == Empty)
            {
                // never dispose empty binary reader
                return;
            }

            this.binaryReader.Dispose();
            this.binaryReader = null;

            this.isDisposed = true;

            GC.SuppressFinalize(this);
        }

        public BinaryReader GetOriginalBinaryReader()
        {
            // After Dispose this returns null.
            return this.binaryReader;
        }

        public bool ReadBoolean()
        {
            return this.binaryReader.ReadBoolean();
        }

        public byte ReadByte()
        {
            return this.binaryReader.ReadByte();
        }

        public TEnum ReadByteEnum<TEnum>()
        {
            // Enum.ToObject maps the byte onto TEnum's underlying type without checking that it is
            // a defined member, and throws ArgumentException when TEnum is not an enum.
            return (TEnum)Enum.ToObject(typeof(TEnum), this.binaryReader.ReadByte());
        }

        public byte[] ReadBytes(int count)
        {
            return this.binaryReader.ReadBytes(count);
        }

        /// <summary>
        /// Returns byte array segment from buffer manager, filled with length bytes (reads repeat
        /// until then; the end of the stream before that throws EndOfStreamException).
        /// You must return it to buffer manager after using is done
        /// </summary>
        public ByteArraySegment ReadBytesAsSegment(int length)
        {
            var segment = Global.BufferManager.TakeBuffer(length);
            for (var offset = 0; offset < length;)
            {
                var read = this.binaryReader.Read(segment.Data, offset, length - offset);
                if (read == 0)
                {
                    Global.BufferManager.ReturnBuffer(ref segment);
                    throw new EndOfStreamException();
                }

                offset += read;
            }

            return segment;
        }

        public double ReadDouble()
        {
            return this.binaryReader.ReadDouble();
        }

        public short ReadInt16()
        {
            return this.binaryReader.ReadInt16();
        }

        public int ReadInt29()
        {
            // The unsigned value from UInt29Helper is cast to int.
            return (int)UInt29Helper.ReadUInt29(this.binaryReader);
        }

        public int ReadInt32()
        {
            return this.binaryReader.ReadInt32();
        }

        public long ReadInt64()
        {
            return this.binaryReader.ReadInt64();
        }

        public PointByte ReadPointByte()
        {
            // C# evaluates arguments left to right, so the first byte read becomes the first
            // PointByte argument; the vector readers below rely on the same order.
            return new PointByte(this.binaryReader.ReadByte(), this.binaryReader.ReadByte());
        }

        public sbyte ReadSByte()
        {
            return this.binaryReader.ReadSByte();
        }

        public TEnum ReadSByteEnum<TEnum>()
        {
            // Same as ReadByteEnum, but the signed byte lets negative enum values round-trip.
            return (TEnum)Enum.ToObject(typeof(TEnum), this.binaryReader.ReadSByte());
        }

        public float ReadSingle()
        {
            return this.binaryReader.ReadSingle();
        }

        public string ReadString()
        {
            // Strings go through TextConverter's own format rather than BinaryReader.ReadString.
            return TextConverter.ReadString(this.binaryReader);
        }

        public ushort ReadUInt16()
        {
            return this.binaryReader.ReadUInt16();
        }

        public uint ReadUInt29()
        {
            return UInt29Helper.ReadUInt29(this.binaryReader);
        }

        public uint ReadUInt32()
        {
            return this.binaryReader.ReadUInt32();
        }

        public ulong ReadUInt64()
        {
            return this.binaryReader.ReadUInt64();
        }

        public Vector2D ReadVector2D()
        {
            return new Vector2D(this.ReadDouble(), this.ReadDouble());
        }

        public Vector2F ReadVector2F()
        {
            return new Vector2F(this.ReadSingle(), this.ReadSingle());
        }

        public Vector2Int ReadVector2Int()
        {
            return new Vector2Int(this.ReadInt32(), this.ReadInt32());
        }

        public Vector2Ushort ReadVector2Ushort()
        {
            return new Vector2Ushort(this.ReadUInt16(), this.ReadUInt16());
        }

        public Vector3 ReadVector3()
        {
            return new Vector3(this.ReadSingle(), this.ReadSingle(), this.ReadSingle());
        }
    }
}
