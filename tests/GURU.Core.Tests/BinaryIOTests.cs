/*
 * Checks three byte-order stream helpers by writing known values, comparing the exact bytes, and
 * reading them back in the same order. The pairs are BinaryWriterBE with BinaryReaderBE and
 * DualBinaryWriter with DualBinaryReader, and VariableBinaryReader is switched between orders with
 * SetEndianness. Each test also reads past the end to pin down which reads give zero, which throw,
 * and which exception type they throw.
 */
using System;
using System.IO;
using System.Linq;
using GURU.Core.IO;
using Xunit;

namespace GURU.Core.Tests
{
    public class BinaryIOTests
    {
        [Fact]
        public void BinaryWriterBEAndBinaryReaderBERoundTrip()
        {
            var m = new MemoryStream();
            var w = new BinaryWriterBE(m);
            // 258 is 0x0102, so it goes out as 00 00 01 02; the expected bytes also show the long
            // 0x0102 in little-endian order (02 01 then six zeros), and ReadInt64 reads it back
            // the same way.
            w.Write(258); w.Write(0xA1B2C3D4u); w.Write((short)-2); w.Write((ushort)0xBEEF); w.Write(1.5f); w.Write(-2.25); w.Write(0x0102L);
            byte[] b = m.ToArray();
            Assert.Equal(new byte[] { 0, 0, 1, 2, 0xA1, 0xB2, 0xC3, 0xD4, 0xFF, 0xFE, 0xBE, 0xEF, 0x3F, 0xC0, 0, 0, 0xC0, 2, 0, 0, 0, 0, 0, 0, 2, 1, 0, 0, 0, 0, 0, 0 }, b);
            var r = new BinaryReaderBE(new MemoryStream(b));
            Assert.Equal(258, r.ReadInt32());
            Assert.Equal(0xA1B2C3D4u, r.ReadUInt32BE());
            Assert.Equal(-2, r.ReadInt16());
            Assert.Equal(0xBEEF, r.ReadUInt16());
            Assert.Equal(1.5f, r.ReadSingle());
            // Skips the eight bytes of the double -2.25, which this reader is not asked to decode.
            r.ReadBytes(8);
            Assert.Equal(0x0102L, r.ReadInt64());
            // All 32 bytes are used, so the stream is at its exact end: ReadSingle gives 0 there
            // while ReadInt32 throws, and a float cut short after two bytes also throws.
            Assert.Equal(0f, r.ReadSingle());
            Assert.Throws<EndOfStreamException>(() => r.ReadInt32());
            Assert.Throws<EndOfStreamException>(() => new BinaryReaderBE(new MemoryStream(new byte[2])).ReadSingle());

            byte[] big = new byte[10000];
            big[0] = 0xFF; big[1] = 0xFE; big[9998] = 1; big[9999] = 2;
            var r2 = new BinaryReaderBE(new MemoryStream(big));
            var dst = new short[5000];
            // The 10000 bytes hold exactly 5000 big-endian shorts: FF FE at the start gives -2 and
            // 01 02 at the end gives 258, and nothing is left for the one-byte scratch read.
            r2.ReadInt16ArrayBE(dst, 5000);
            Assert.Equal((short)-2, dst[0]);
            Assert.Equal((short)258, dst[4999]);
            Assert.Throws<EndOfStreamException>(() => r2.ReadBytesScratch(1));
        }

        [Fact]
        public void DualWriterAndReaderMixBothByteOrders()
        {
            var m = new MemoryStream();
            var w = new DualBinaryWriter(m);
            w.WriteInt32BE(-3); w.Write(-3); w.WriteUInt32BE(0xA1B2C3D4u); w.WriteInt16BE(-2); w.WriteUInt16BE(0xBEEF);
            w.WriteSingleBE(1.5f); w.WriteDoubleBE(-2.25); w.Write(new byte[] { 1, 2, 3, 4, 5, 6, 7, 8, 0xFF, 0, 0, 0, 0, 0, 0, 1 });
            // The first eight bytes show the same -3 in both orders: FF FF FF FD from
            // WriteInt32BE, then FD FF FF FF from the plain Write.
            Assert.Equal(new byte[] { 0xFF, 0xFF, 0xFF, 0xFD, 0xFD, 0xFF, 0xFF, 0xFF }, m.ToArray().Take(8));
            var r = new DualBinaryReader(new MemoryStream(m.ToArray()));
            Assert.Equal(-3, r.ReadInt32BE());
            Assert.Equal(-3, r.ReadInt32());
            Assert.Equal(0xA1B2C3D4u, r.ReadUInt32BE());
            Assert.Equal(-2, r.ReadInt16BE());
            Assert.Equal(0xBEEF, r.ReadUInt16BE());
            Assert.Equal(1.5f, r.ReadSingleBE());
            Assert.Equal(-2.25, r.ReadDoubleBE());
            // The 16 raw bytes read back as two big-endian 64-bit values: 01 to 08, then FF, six
            // zeros and 01.
            Assert.Equal(0x0102030405060708L, r.ReadInt64BE());
            Assert.Equal(0xFF00000000000001UL, r.ReadUInt64BE());
            // At the exact end the float and double reads give zero, while ReadUInt16BE throws;
            // xUnit's Assert.Throws matches the exact type, so that error is a plain Exception,
            // not EndOfStreamException.
            Assert.Equal(0f, r.ReadSingleBE());
            Assert.Equal(0.0, r.ReadDoubleBE());
            Assert.Throws<Exception>(() => r.ReadUInt16BE());
            Assert.Throws<EndOfStreamException>(() => r.ReadInt64BE());
            Assert.Throws<Exception>(() => new DualBinaryReader(new MemoryStream(new byte[1])).ReadUInt16BE());
            Assert.Throws<EndOfStreamException>(() => new DualBinaryReader(new MemoryStream(new byte[3])).ReadDoubleBE());
        }

        [Fact]
        public void VariableBinaryReaderReadsEitherByteOrder()
        {
            // Both arrays hold the same 30 bytes of values, one with every multi-byte field
            // big-endian and one little-endian; the two chars are single bytes and read the same
            // in both.
            byte[] be = { 0, 0, 0, 1, 0xA1, 0xB2, 0xC3, 0xD4, 0xFF, 0xFE, 0xBE, 0xEF, 0x3F, 0xC0, 0, 0, 0xC0, 2, 0, 0, 0, 0, 0, 0, (byte)'h', (byte)'i', 0xFF, 0xFE, 1, 2 };
            byte[] le = { 1, 0, 0, 0, 0xD4, 0xC3, 0xB2, 0xA1, 0xFE, 0xFF, 0xEF, 0xBE, 0, 0, 0xC0, 0x3F, 0, 0, 0, 0, 0, 0, 2, 0xC0, (byte)'h', (byte)'i', 0xFE, 0xFF, 2, 1 };
            foreach (bool bigEndian in new[] { true, false })
            {
                var r = new VariableBinaryReader(new MemoryStream(bigEndian ? be : le));
                r.SetEndianness(bigEndian);
                Assert.Equal(1, r.ReadInt32());
                Assert.Equal(0xA1B2C3D4u, r.ReadUInt32());
                Assert.Equal(-2, r.ReadInt16());
                Assert.Equal(0xBEEF, r.ReadUInt16());
                Assert.Equal(1.5f, r.ReadSingle());
                Assert.Equal(-2.25, r.ReadDouble());
                Assert.Equal("hi", new string(r.ReadChars(2)));
                var dst = new short[2];
                r.ReadInt16Array(dst, 2);
                Assert.Equal(new short[] { -2, 258 }, dst);
                // Past the end the two orders differ: big-endian float and double reads give zero,
                // while little-endian ReadSingle throws.
                if (bigEndian) { Assert.Equal(0f, r.ReadSingle()); Assert.Equal(0.0, r.ReadDouble()); }
                else Assert.Throws<EndOfStreamException>(() => r.ReadSingle());
                Assert.Throws<EndOfStreamException>(() => r.ReadBytesScratch(1));
            }
            // Five bytes cannot fill a double, so the big-endian read throws here rather than
            // giving zero.
            var partial = new VariableBinaryReader(new MemoryStream(new byte[5]));
            partial.SetEndianness(true);
            Assert.Throws<EndOfStreamException>(() => partial.ReadDouble());
        }
    }
}
