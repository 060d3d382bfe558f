using System;
using System.IO;

namespace GURU.Core.IO
    {
    /// <summary>
    /// Minimal byte-swap and IEEE bit reinterpretation helpers for big-endian payloads,
    /// plus read loops that tolerate short reads.
    /// </summary>
    public static class Endian
        {
        public static ushort Swap(ushort v) { return (ushort)((v >> 8) | (v << 8)); }

        public static uint Swap(uint v)
            {
            // Moves each byte to its mirror position: 0x11223344 becomes 0x44332211.
            return (v >> 24) | ((v >> 8) & 0x0000FF00u) | ((v << 8) & 0x00FF0000u) | (v << 24);
            }

        /// <summary>
        /// The swapped low half becomes the high half, and the swapped high half becomes the low
        /// half.
        /// </summary>
        public static ulong Swap(ulong v) { return ((ulong)Swap((uint)v) << 32) | Swap((uint)(v >> 32)); }

        public static float Int32BitsToSingle(int bits)
            {
            // The bits are written into one member of BitsUnion and read back through another, so
            // no numeric conversion takes place.
            BitsUnion u = default(BitsUnion);
            u.Int32 = bits;
            return u.Single;
            }

        public static int SingleToInt32Bits(float f)
            {
            BitsUnion u = default(BitsUnion);
            u.Single = f;
            return u.Int32;
            }

        public static double Int64BitsToDouble(long bits)
            {
            BitsUnion u = default(BitsUnion);
            u.Int64 = bits;
            return u.Double;
            }

        /// <summary>
        /// Most significant byte first, and i + 3 must lie within the array. 3F 80 00 00 gives
        /// 0x3F800000, which Int32BitsToSingle turns into 1.0f.
        /// </summary>
        public static uint UInt32BE(byte[] b, int i)
            { return ((uint)b[i] << 24) | ((uint)b[i + 1] << 16) | ((uint)b[i + 2] << 8) | b[i + 3]; }

        public static ulong UInt64BE(byte[] b, int i)
            { return ((ulong)UInt32BE(b, i) << 32) | UInt32BE(b, i + 4); }

        /* Read() may return fewer bytes than requested, so these loops keep
           reading until the count is reached or the stream ends. */
        public static int ReadUpTo(BinaryReader br, byte[] buffer, int offset, int count)
            {
            int total = 0;
            while (total < count)
                {
                int n = br.Read(buffer, offset + total, count - total);
                // Zero from Read means end of stream. Stop and return the count so far, so callers
                // can tell truncation from success.
                if (n <= 0) { break; }
                total += n;
                }
            return total;
            }

        public static void ReadExactly(BinaryReader br, byte[] buffer, int offset, int count)
            {
            if (ReadUpTo(br, buffer, offset, count) != count) { throw new EndOfStreamException(); }
            }

        /* 0 bytes at clean EOF = absent (returns false); a partial read means
           truncation and throws rather than substituting a silent 0. */
        public static bool ReadOrEnd(BinaryReader br, byte[] buffer, int count)
            {
            int n = ReadUpTo(br, buffer, 0, count);
            // Nothing was read at all, so this is a clean end and the caller chooses the default.
            if (n == 0) { return false; }
            if (n != count) { throw new EndOfStreamException(); }
            return true;
            }
        }
    }
