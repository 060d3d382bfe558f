/*
 * Big-endian readers and writers built on System.IO's BinaryReader and BinaryWriter, with the byte
 * work done by the Endian helpers. BinaryReaderBE and BinaryWriterBE replace inherited multibyte
 * members, so code written against the base types reads and writes big-endian. DualBinaryReader
 * and DualBinaryWriter keep the inherited little-endian members and add separate BE methods for
 * streams that mix byte orders. The float and double reads return 0 when the stream is already at
 * its end and throw on a partial value; the reads that go through the base reader throw on any
 * shortfall.
 */
using PureHDF.Filters;
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Text;
namespace GURU.Core.IO
    {
    public class BinaryReaderBE : System.IO.BinaryReader
        {
        public BinaryReaderBE(System.IO.Stream m) : base(m) { }

        // endian reversal for multibyte reads
        public override int ReadInt32() { return (int)Endian.Swap(base.ReadUInt32()); }
        public override short ReadInt16() { return (short)Endian.Swap(base.ReadUInt16()); }
        public override ushort ReadUInt16() { return Endian.Swap(base.ReadUInt16()); }
        /// <summary>
        /// Reads four raw bytes and reinterprets them as a big-endian bit pattern; a clean end of
        /// stream yields 0f rather than an exception.
        /// </summary>
        public override float ReadSingle() {
            if (!Endian.ReadOrEnd(this, tmp, 4)) { return 0; }
            return Endian.Int32BitsToSingle((int)Endian.UInt32BE(tmp, 0));
            }

        /// <summary>
        /// ReadUInt32 is not overridden, so it reads little-endian and the swap produces the
        /// big-endian value: bytes 00 00 01 00 give 256.
        /// </summary>
        public uint ReadUInt32BE() { return Endian.Swap(this.ReadUInt32()); }

        /// <summary>Allocation-free bulk byte read into a reused buffer.
        ///  Callers decode from the returned array immediately (do not retain).</summary>
        public byte[] ReadBytesScratch(int count) {
            // The buffer grows to the larger of the request and double its size: from 4096, a
            // request for 5000 allocates 8192 and one for 10000 allocates 10000. The returned
            // array can be longer than count, and only its first count bytes belong to this read.
            if (scratch.Length < count) { scratch = new byte[Math.Max(count, scratch.Length * 2)]; }
            Endian.ReadExactly(this, scratch, 0, count);
            return scratch;
            }

        /// <summary>Bulk big-endian Int16 fill. Byte length must equal count*2.</summary>
        public void ReadInt16ArrayBE(short[] dst, int count) {
            // Each element is high byte then low byte, so FF FE becomes -2; dst must hold at least
            // count elements.
            byte[] raw = ReadBytesScratch(count * 2);
            for (int i = 0, o = 0; i < count; i++, o += 2)
                dst[i] = (short)((raw[o] << 8) | raw[o + 1]);
            }

        // bulk primitives cannot be byte-reversed in place: decode by hand
        private readonly byte[] tmp = new byte[8];
        /// <summary>
        /// Shared by every bulk read on this reader, so an array returned earlier is overwritten by
        /// the next call.
        /// </summary>
        private byte[] scratch = new byte[4096];   // grows+reused; never shrink
        }

    public class BinaryWriterBE : System.IO.BinaryWriter
        {
        public BinaryWriterBE(System.IO.Stream s) : base(s) { }
        /// <summary>
        /// BitConverter gives host order, so reversing gives big-endian on a little-endian host;
        /// the byte-array Write overload is not overridden, so this call does not recurse.
        /// </summary>
        public override void Write(int toWrite) {
            var bytes = System.BitConverter.GetBytes(toWrite);
            System.Array.Reverse(bytes);
            this.Write(bytes);
            }
        public override void Write(uint toWrite) {
            var bytes = System.BitConverter.GetBytes(toWrite);
            System.Array.Reverse(bytes);
            this.Write(bytes);
            }
        public override void Write(short toWrite){
            var bytes = System.BitConverter.GetBytes(toWrite);
            System.Array.Reverse(bytes);
            this.Write(bytes);
            }
        public override void Write(ushort toWrite)
            {
            var bytes = System.BitConverter.GetBytes(toWrite);
            System.Array.Reverse(bytes);
            this.Write(bytes);
            }
        public override void Write(float toWrite) {
            var bytes = System.BitConverter.GetBytes(toWrite);
            System.Array.Reverse(bytes);
            this.Write(bytes);
            }
        public override void Write(double toWrite) { 
            var bytes = System.BitConverter.GetBytes(toWrite);
            System.Array.Reverse(bytes);
            this.Write(bytes); 
            }
        }
    public class DualBinaryReader : System.IO.BinaryReader
        {
        // reads native little-endian values plus explicit big-endian ones from the same stream
        public DualBinaryReader(System.IO.MemoryStream m) : base(m) { }
        public DualBinaryReader(System.IO.Stream m) : base(m) { }

        /// <summary>
        /// The base read is little-endian, so the swap gives the big-endian value, and a short
        /// stream makes the base read throw EndOfStreamException.
        /// </summary>
        public long ReadInt64BE() { return (long)Endian.Swap(base.ReadUInt64()); }
        public ulong ReadUInt64BE() { return Endian.Swap(base.ReadUInt64()); }
        public int ReadInt32BE() { return (int)Endian.Swap(base.ReadUInt32()); }
        public uint ReadUInt32BE() { return Endian.Swap(base.ReadUInt32()); }
        public short ReadInt16BE() { return (short)Endian.Swap(base.ReadUInt16()); }
        public ushort ReadUInt16BE()
            {
            // Any shortfall, including a clean end of stream, throws a plain Exception, unlike
            // ReadSingleBE and ReadDoubleBE, which return 0 when no bytes remain.
            if (Endian.ReadUpTo(this, tmp, 0, 2) < 2) { throw new System.Exception("unexpected end of stream"); }
            return (ushort)((tmp[0] << 8) | tmp[1]);
            }
        public float ReadSingleBE() {
            if (!Endian.ReadOrEnd(this, tmp, 4)) { return 0; }
            return Endian.Int32BitsToSingle((int)Endian.UInt32BE(tmp, 0));
            }
        /// <summary>
        /// Bytes 3F F0 00 00 00 00 00 00 assemble to 0x3FF0000000000000, which reinterprets as 1.0.
        /// </summary>
        public double ReadDoubleBE() {
            if (!Endian.ReadOrEnd(this, tmp, 8)) { return 0; }
            return Endian.Int64BitsToDouble((long)Endian.UInt64BE(tmp, 0));
            }
        private readonly byte[] tmp = new byte[8];

        }
    public class DualBinaryWriter : System.IO.BinaryWriter
        {
        public DualBinaryWriter(System.IO.Stream s) : base(s) { }
        /// <summary>
        /// Only these BE methods reverse bytes; the inherited Write overloads still write in host
        /// order.
        /// </summary>
        public void WriteInt32BE(int toWrite)
            {
            var bytes = System.BitConverter.GetBytes(toWrite);
            System.Array.Reverse(bytes);
            this.Write(bytes);
            }
        public void WriteUInt32BE(uint toWrite)
            {
            var bytes = System.BitConverter.GetBytes(toWrite);
            System.Array.Reverse(bytes);
            this.Write(bytes);
            }
        public void WriteInt16BE(short toWrite)
            {
            var bytes = System.BitConverter.GetBytes(toWrite);
            System.Array.Reverse(bytes);
            this.Write(bytes);
            }
        public void WriteUInt16BE(ushort toWrite)
            {
            var bytes = System.BitConverter.GetBytes(toWrite);
            System.Array.Reverse(bytes);
            this.Write(bytes);
            }
        public void WriteSingleBE(float toWrite)
            {
            var bytes = System.BitConverter.GetBytes(toWrite);
            System.Array.Reverse(bytes);
            this.Write(bytes);
            }
        public void WriteDoubleBE(double toWrite)
            {
            var bytes = System.BitConverter.GetBytes(toWrite);
            System.Array.Reverse(bytes);
            this.Write(bytes);
            }
        }
    }
