using System;
using System.IO;
using System.Linq;
using BelnoFen.GameEngine.Common;
using BelnoFen.GameEngine.Common.DataStructures;
using BelnoFen.GameEngine.Common.Extensions;
using BelnoFen.GameEngine.Common.Primitives;
using Xunit;

namespace BelnoFen.Tests.Library
{
    public class SerializationTests
    {
        [Fact]
        public void BytesListRoundTripsThroughBinaryReaderWrapper()
        {
            var date = new DateTime(2024, 2, 29, 13, 45, 10, DateTimeKind.Utc);
            ByteArraySegment segment;
            using (var bytes = new BytesList())
            {
                bytes.Add((byte)200);
                bytes.Add((sbyte)-5);
                bytes.Add(true);
                bytes.Add((short)-300);
                bytes.Add((ushort)65000);
                bytes.Add(-123456);
                bytes.Add(4000000000u);
                bytes.Add(-9000000000L);
                bytes.Add(ulong.MaxValue);
                bytes.Add(1.5f);
                bytes.Add(-2.25);
                bytes.Add("Grüße, мир");
                bytes.Add((string)null);
                bytes.AddInt29(300);
                bytes.Add(new Vector2F(1.5f, -2f));
                bytes.Add(new Vector3(1f, 2f, 3f));
                bytes.Add(new Vector2D(0.25, 8));
                bytes.Add(new Vector2Ushort(7, 9));
                bytes.Add(new PointByte(3, 4));
                bytes.Add(date);
                bytes.Add(TimeSpan.FromMilliseconds(1234.5));
                segment = bytes.GetBytes();
            }

            using (var reader = new BinaryReaderWrapper(new MemoryStream(segment.Data, 0, segment.Length)))
            {
                Assert.Equal(200, reader.ReadByte());
                Assert.Equal(-5, reader.ReadSByte());
                Assert.True(reader.ReadBoolean());
                Assert.Equal(-300, reader.ReadInt16());
                Assert.Equal(65000, reader.ReadUInt16());
                Assert.Equal(-123456, reader.ReadInt32());
                Assert.Equal(4000000000u, reader.ReadUInt32());
                Assert.Equal(-9000000000L, reader.ReadInt64());
                Assert.Equal(ulong.MaxValue, reader.ReadUInt64());
                Assert.Equal(1.5f, reader.ReadSingle());
                Assert.Equal(-2.25, reader.ReadDouble());
                Assert.Equal("Grüße, мир", reader.ReadString());
                Assert.Equal(string.Empty, reader.ReadString());
                Assert.Equal(300, reader.ReadInt29());
                Assert.Equal(new Vector2F(1.5f, -2f), reader.ReadVector2F());
                Assert.Equal(new Vector3(1f, 2f, 3f), reader.ReadVector3());
                Assert.Equal(new Vector2D(0.25, 8), reader.ReadVector2D());
                Assert.Equal(new Vector2Ushort(7, 9), reader.ReadVector2Ushort());
                Assert.Equal(new PointByte(3, 4), reader.ReadPointByte());
                Assert.Equal(date, DateTime.FromBinary(reader.ReadInt64()));
                Assert.Equal(TimeSpan.FromMilliseconds(1234.5), TimeSpan.FromTicks(reader.ReadInt64()));
                Assert.Throws<EndOfStreamException>(() => reader.ReadByte());
            }

            Global.BufferManager.ReturnBuffer(ref segment);
            Assert.Equal(0, segment.Length);
        }

        [Fact]
        public void StreamReadsCollectEveryByteOfShortReads()
        {
            var data = new byte[100];
            for (var i = 0; i < data.Length; i++)
            {
                data[i] = (byte)(i + 1);
            }

            using (var reader = new BinaryReaderWrapper(new TrickleStream(data)))
            {
                var segment = reader.ReadBytesAsSegment(60);
                Assert.Equal(data.Take(60), segment.CloneDataWithExactSize());
                Global.BufferManager.ReturnBuffer(ref segment);
                Assert.Throws<EndOfStreamException>(() => reader.ReadBytesAsSegment(41));
            }

            var copy = new MemoryStream();
            new TrickleStream(data).CopyTo(copy, 100L);
            Assert.Equal(data, copy.ToArray());
            Assert.Throws<Exception>(() => new TrickleStream(data).CopyTo(new MemoryStream(), 101L));
        }

        [Theory]
        [InlineData(0u, 1)]
        [InlineData(0x7Fu, 1)]
        [InlineData(0x80u, 2)]
        [InlineData(0x3FFFu, 2)]
        [InlineData(0x4000u, 3)]
        [InlineData(0x1FFFFFu, 3)]
        [InlineData(0x200000u, 4)]
        [InlineData(0x1FFFFFFFu, 4)]
        public void UInt29TakesOneToFourBytes(uint value, int size)
        {
            using (var bytes = new BytesList())
            {
                bytes.AddUInt29(value);
                var segment = bytes.GetBytes();
                Assert.Equal(size, segment.Length);
                Assert.Equal(value, UInt29Helper.ReadUInt29(segment.CloneDataWithExactSize()));
                Global.BufferManager.ReturnBuffer(ref segment);
            }
        }

        [Fact]
        public void UInt29RefusesValuesAbove29Bits()
        {
            Assert.Throws<ArgumentOutOfRangeException>(() => UInt29Helper.GetUInt29Size(0x20000000));
        }

        [Fact]
        public void BufferManagerHandsOutPowerOfTwoArraysAndReusesReturnedOnes()
        {
            var manager = BufferManager.CreateBufferManager(1024 * 1024, 4096);
            var taken = manager.TakeBuffer(3000);
            var array = taken.Data;
            Assert.Equal(3000, taken.Length);
            Assert.Equal(4096, array.Length);

            manager.ReturnBuffer(ref taken);
            Assert.Empty(taken.Data);
            Assert.Same(array, manager.TakeBuffer(2049).Data);
            Assert.NotSame(array, manager.TakeBuffer(2049).Data);

            Assert.Equal(0, manager.TakeBuffer(0).Length);
            Assert.Throws<Exception>(() => manager.TakeBuffer(5000));
            Assert.Throws<Exception>(() => manager.TakeBuffer(-1));
        }

        /// <summary>A stream whose reads return at most 7 bytes, as a network stream may.</summary>
        private class TrickleStream : MemoryStream
        {
            public TrickleStream(byte[] data) : base(data)
            {
            }

            public override int Read(byte[] buffer, int offset, int count)
            {
                return base.Read(buffer, offset, Math.Min(count, 7));
            }
        }
    }
}
