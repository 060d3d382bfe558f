using System;
using System.IO;

namespace GURU.Core.IO
{
    /// <summary>A binary reader that can switch endianness on the fly.</summary>
    /// <remarks>
    /// .NET's <see cref="BinaryReader"/> is hard-wired little-endian, so we swap bytes ourselves when
    /// <see cref="isBigEndian"/> is set.
    /// </remarks>
    public class VariableBinaryReader : BinaryReader
    {
        /// <summary>Is the data we're reading big-endian (for console files)?</summary>
        public bool isBigEndian;
        /// <summary>
        /// Eight bytes is enough for the widest swapped value (a double); ReadSingle uses only the
        /// first four.
        /// </summary>
        private readonly byte[] tmp = new byte[8];
        /// <summary>
        /// This buffer is grown but never shrunk. ReadBytesScratch returns it directly, so the next
        /// call overwrites whatever a caller still holds.
        /// </summary>
        private byte[] scratch = new byte[4096];

        private System.Text.Encoding encoding = System.Text.Encoding.ASCII;

        public VariableBinaryReader(System.IO.Stream s) : base(s) { }

        public void SetEndianness(bool BigEndian)
        {
            isBigEndian = BigEndian;
        }

        public override int ReadInt32()
        {
            int TmpInt = base.ReadInt32();
            // The base class always assembles the value little-endian. Swapping recovers the
            // big-endian value: bytes 00 00 00 01 read as 0x01000000, and the swap gives 1.
            if (isBigEndian) { return (int)Endian.Swap((uint)TmpInt); }
            return TmpInt;
        }

        public override char[] ReadChars(int count)
        {
            return encoding.GetString(this.ReadBytes(count)).ToCharArray();
        }

        public override uint ReadUInt32()
        {
            uint TmpUInt = base.ReadUInt32();
            if (isBigEndian) { return Endian.Swap(TmpUInt); }
            return TmpUInt;
        }

        public override Int16 ReadInt16()
        {
            // Swap as unsigned, then reinterpret, so the sign comes from the true high byte.
            // Big-endian FF FE gives 0xFFFE, which is -2.
            UInt16 TmpUShort = base.ReadUInt16();
            if (isBigEndian) { return (Int16)Endian.Swap(TmpUShort); }
            return (Int16)TmpUShort;
        }

        public override UInt16 ReadUInt16()
        {
            UInt16 TmpUShort = base.ReadUInt16();
            if (isBigEndian) { return Endian.Swap(TmpUShort); }
            return TmpUShort;
        }

        public override float ReadSingle()
        {
            if (!isBigEndian) { return base.ReadSingle(); }
            // When Endian.ReadOrEnd reports false, the result is 0.0f rather than an exception.
            if (!Endian.ReadOrEnd(this, tmp, 4)) { return 0.0f; }
            return Endian.Int32BitsToSingle((int)Endian.UInt32BE(tmp, 0));
        }

        public override double ReadDouble()
        {
            if (!isBigEndian) { return base.ReadDouble(); }
            if (!Endian.ReadOrEnd(this, tmp, 8)) { return 0.0; }
            return Endian.Int64BitsToDouble((long)Endian.UInt64BE(tmp, 0));
        }

        /// <summary>Bulk read: <paramref name="count"/> bytes into a reused scratch buffer, returned directly.
        /// The result is only valid until the next call - callers decode it immediately. Avoids a fresh
        /// allocation per call on the hot mesh-decode path.</summary>
        public byte[] ReadBytesScratch(int count)
        {
            // Grow to at least double the old size, so a run of slightly larger requests doesn't
            // reallocate each time. For example, 4096 followed by a request for 5000 gives 8192.
            if (scratch.Length < count) { scratch = new byte[System.Math.Max(count, scratch.Length * 2)]; }
            Endian.ReadExactly(this, scratch, 0, count);   // exact-to-EOF (BinaryReader.Read returns short at a stream boundary)
            return scratch;
        }

        /// <summary>Bulk read <paramref name="count"/> Int16s into <paramref name="dst"/>, honouring the current
        /// endianness. Doing the byte-swap inline (one scratch fill + a tight loop) avoids a per-element
        /// ReadBytes allocation + method call.</summary>
        public void ReadInt16Array(short[] dst, int count)
        {
            // dst must hold at least count elements; only the first count are written.
            byte[] b = ReadBytesScratch(count * 2);
            if (isBigEndian)
            {
                // First byte is the high byte: FF FE gives -2.
                for (int i = 0, o = 0; i < count; i++, o += 2) { dst[i] = (short)((b[o] << 8) | b[o + 1]); }
            }
            else
            {
                // First byte is the low byte: FE FF gives -2.
                for (int i = 0, o = 0; i < count; i++, o += 2) { dst[i] = (short)(b[o] | (b[o + 1] << 8)); }
            }
        }
    }
}
