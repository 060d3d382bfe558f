/*
 * Parses the header of a classic, 64-bit-offset or 64-bit-data NetCDF file from a stream into one
 * root group of dimensions, attributes and variables, and reads variable data on demand. The
 * constructor reads the whole header at once through a BigEndianReader, and the record count and
 * record stride it derives are kept as fields. Each variable keeps a back-reference to this
 * reader, so a later ReadRaw call seeks the same stream to the stored offsets and decodes
 * big-endian bytes into a typed array. Header damage throws InvalidDataException, while
 * unsupported variable types, inferred record counts and short data reads only add to Warnings.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace GURU.Core.IO.NetCDF
{
    // === NetCDF-3 (classic + 64BIT_OFFSET + 64BIT_DATA) header reader ==========
    // Spec: https://docs.unidata.ucar.edu/netcdf-c/current/file_format_specifications.html
    // All header integers are big-endian. Data must be read big-endian.

    internal sealed class NetCDF3Reader : NetCDFFile
    {
        // Header tags
        private const int NC_DIMENSION = 0x0A, NC_VARIABLE = 0x0B, NC_ATTRIBUTE = 0x0C;
        private const uint STREAMING = 0xFFFFFFFF; // unknown numrecs

        private readonly Stream stream;
        private readonly bool leaveOpen;

        /// <summary>
        /// Set only for the 64-bit-data format, where counts, lengths, dimension ids and vsize are
        /// all read as 64-bit values.
        /// </summary>
        private readonly bool cdf5;     // 64-bit everything (CDF-5)
        /// <summary>
        /// Set for every format except Classic, so the begin offset is 64-bit in both the
        /// 64-bit-offset and 64-bit-data formats.
        /// </summary>
        private readonly bool offset64; // variable 'begin' is 64-bit (CDF-2 / CDF-5)
        /// <summary>
        /// Holds -1 while the header says the count is unknown, until ReadHeader infers it from the
        /// file size.
        /// </summary>
        private long numRecs;
        private long recSize;           // bytes per record (all record vars)

        internal NetCDF3Reader(Stream s, bool leaveOpen, NcFormat fmt)
        {
            // The stream must stay positioned by this reader alone: header parsing and every later
            // ReadAt set Position directly.
            stream = s; this.leaveOpen = leaveOpen;
            Format = fmt;
            cdf5 = fmt == NcFormat.Data64;
            offset64 = fmt != NcFormat.Classic;
            // Root must exist before ReadHeader runs, because parsing adds dimensions, attributes
            // and variables straight into it.
            Root = new NcGroup { Name = "/" };
            ReadHeader();
        }

        public override void Dispose() { if (!leaveOpen) stream.Dispose(); }

        private void ReadHeader()
        {
            stream.Position = 0;
            var r = new BigEndianReader(stream);
            // The magic bytes are skipped unchecked; the format was already chosen by the caller
            // through fmt.
            r.Bytes(4); // magic
            long rawNumRecs = cdf5 ? r.Int64() : r.UInt32();
            // The 64-bit count is read signed, so its unknown-count marker appears as -1, while
            // the 32-bit count is compared against 0xFFFFFFFF.
            bool streaming = cdf5 ? rawNumRecs == -1 : rawNumRecs == STREAMING;
            numRecs = streaming ? -1 : rawNumRecs;

            // dim_list
            var dims = new List<NcDimension>();
            // An absent list is written as tag 0 with count 0, which is accepted here as an empty
            // list; any other tag and count pair throws.
            int tag = r.Int32(); long n = NElems(r);
            if (tag == NC_DIMENSION)
            {
                for (long i = 0; i < n; i++)
                {
                    string name = Name(r);
                    long len = NElems(r);
                    // A stored length of 0 marks the unlimited dimension, whose real length is
                    // filled in at the end of ReadHeader.
                    var d = new NcDimension { Name = name, Length = len, IsUnlimited = len == 0, Group = Root, Id = (int)i };
                    dims.Add(d);
                }
            }
            else if (tag != 0 || n != 0)
            {
                throw new InvalidDataException("bad dim_list tag " + tag);
            }
            Root.Dimensions.AddRange(dims);

            // gatt_list
            foreach (var a in AttList(r)) Root.Attributes.Add(a);

            // var_list
            tag = r.Int32(); n = NElems(r);
            var vars = new List<V3Variable>();
            if (tag == NC_VARIABLE)
            {
                for (long i = 0; i < n; i++)
                {
                    var v = new V3Variable { File = this, Group = Root };
                    v.Name = Name(r);
                    long rank = NElems(r);
                    // Each dimid takes 4 or 8 bytes, so a rank that could not fit in the remaining
                    // stream is rejected before the array is allocated.
                    CheckCount(rank, cdf5 ? 8 : 4, v.Name + ": rank");
                    var vd = new NcDimension[rank];
                    for (long j = 0; j < rank; j++)
                    {
                        long id = cdf5 ? r.Int64() : r.Int32();
                        if (id < 0 || id >= dims.Count) throw new InvalidDataException(v.Name + ": bad dimid " + id);
                        vd[j] = dims[(int)id];
                    }
                    v.Dimensions = vd;
                    foreach (var a in AttList(r)) v.Attributes.Add(a);
                    v.Type = (NcType)r.Int32();
                    v.VSize = cdf5 ? r.Int64() : r.UInt32();
                    v.Begin = offset64 ? r.Int64() : r.UInt32();
                    // An unknown variable type only warns here; ReadVariable throws for it later
                    // if its data is requested.
                    if (NcTypes.Size(v.Type) == 0) Warnings.Add(v.Name + ": unsupported type " + (int)v.Type);
                    vars.Add(v);
                }
            }
            else if (tag != 0 || n != 0)
            {
                throw new InvalidDataException("bad var_list tag " + tag);
            }
            Root.Variables.AddRange(vars);

            // record size
            var rec = vars.Where(v => v.IsRecordVariable).ToList();
            // With exactly one record variable, the stride is its type size times the product of
            // its non-record dimensions, e.g. float over (time, 10) gives 4 * 10 = 40 bytes,
            // ignoring vsize; otherwise the vsizes of all record variables are summed.
            if (rec.Count == 1)
                recSize = NcTypes.Size(rec[0].Type) * rec[0].Dimensions.Skip(1).Aggregate(1L, (a, d) => a * d.Length);
            else
                recSize = rec.Sum(v => v.VSize);

            if (numRecs < 0) // STREAMING
            {
                // Records start at the smallest begin offset among record variables, e.g. file
                // length 1000, start 200 and recSize 40 gives 20 records.
                long recStart = rec.Count > 0 ? rec.Min(v => v.Begin) : stream.Length;
                numRecs = recSize > 0 ? (stream.Length - recStart) / recSize : 0;
                Warnings.Add("numrecs was STREAMING; inferred " + numRecs + " records from file size.");
            }
            var unl = dims.FirstOrDefault(d => d.IsUnlimited);
            // Only the first unlimited dimension receives the record count.
            if (unl != null) unl.Length = numRecs;
        }

        // NON_NEG: 32-bit (cdf1/2) or 64-bit (cdf5)
        private long NElems(BigEndianReader r) => cdf5 ? r.Int64() : r.Int32();

        private string Name(BigEndianReader r)
        {
            long n = NElems(r);
            CheckCount(n, 1, "name length");
            // The cast to int holds because CheckCount bounds the length by int.MaxValue.
            var b = r.Bytes((int)n);
            // Names are padded to a multiple of 4 bytes, so the padding is skipped to reach the
            // next field.
            r.Skip(Pad4(n) - n);
            return Encoding.UTF8.GetString(b);
        }

        private IEnumerable<NcAttribute> AttList(BigEndianReader r)
        {
            int tag = r.Int32(); long n = NElems(r);
            var list = new List<NcAttribute>();
            if (tag == 0 && n == 0) return list;
            if (tag != NC_ATTRIBUTE) throw new InvalidDataException("bad att_list tag " + tag);
            for (long i = 0; i < n; i++)
            {
                string name = Name(r);
                var t = (NcType)r.Int32();
                long nelem = NElems(r);
                int size = NcTypes.Size(t);
                // An unknown type throws here rather than warning, because without an element size
                // the attribute's byte length cannot be known and parsing cannot continue.
                if (size == 0) throw new InvalidDataException("attribute " + name + ": unsupported type " + (int)t);
                CheckCount(nelem, size, "attribute " + name);
                var bytes = r.Bytes((int)(nelem * size));
                // Skips the padding that follows the attribute values, e.g. 5 bytes of values are
                // followed by 3 bytes of padding.
                r.Skip(Pad4(nelem * size) - nelem * size);
                object val = DecodeObj(t, bytes, (int)nelem, attribute: true);
                list.Add(new NcAttribute { Name = name, Type = t, Value = val });
            }
            return list;
        }

        /// <summary>
        /// Rounds up to a multiple of 4: 5 gives 8 and 8 stays 8.
        /// </summary>
        private static long Pad4(long n) => (n + 3) & ~3L;

        // A header count must be non-negative and fit in the bytes left in the stream.
        private void CheckCount(long n, long unitSize, string what)
        {
            long remaining = stream.Length - stream.Position;
            // Comparing n with remaining / unitSize before multiplying keeps n * unitSize at most
            // remaining, so the product cannot overflow; e.g. 100 bytes left with unitSize 4
            // rejects n = 30.
            if (n < 0 || n > remaining / unitSize || n * unitSize > int.MaxValue)
                throw new InvalidDataException(what + ": bad count " + n);
        }

        private Array ReadVariable(V3Variable v)
        {
            int size = NcTypes.Size(v.Type);
            if (size == 0) throw new NotSupportedException(v.Name + ": unsupported type");
            long count = v.ElementCount;
            byte[] raw = new byte[count * size];

            if (!v.IsRecordVariable)
            {
                ReadAt(v.Begin, raw, 0, raw.Length);
            }
            else
            {
                // Holds this variable's bytes per record, which is the byte offset step inside
                // raw.
                long recElems = size * v.Dimensions.Skip(1).Aggregate(1L, (a, d) => a * d.Length);
                // Records interleave all record variables, so record r of this variable lies at
                // Begin + r * recSize in the file and is packed contiguously into raw.
                for (long r = 0; r < numRecs; r++)
                    ReadAt(v.Begin + r * recSize, raw, (int)(r * recElems), (int)recElems);
            }
            return Decode(v.Type, raw, (int)count, false);
        }

        private void ReadAt(long offset, byte[] buf, int index, int count)
        {
            stream.Position = offset;
            int filled = 0;
            while (filled < count)
            {
                int n = stream.Read(buf, index + filled, count - filled);
                // On early end of stream the rest of the buffer stays zero, because the array was
                // freshly allocated, and only a warning is added.
                if (n <= 0) { Warnings.Add("Unexpected end of file at offset " + (offset + filled) + "; data truncated."); return; }
                filled += n;
            }
        }

        // Decode big-endian bytes into a typed array (or string for a character attribute)
        private static object DecodeObj(NcType t, byte[] b, int n, bool attribute)
        {
            switch (t)
            {
                case NcType.Char:
                    // Character attributes become a string, but character variables are passed
                    // with attribute false and stay as raw bytes.
                    return attribute ? NcTypes.DecodeChars(b, 0, b.Length) : (object)b;
                case NcType.Byte:   { var a = new sbyte[n];  Buffer.BlockCopy(b, 0, a, 0, n); return a; }
                // The buffer is returned as is when its length already matches n, so no copy is
                // made.
                case NcType.UByte:  return b.Length == n ? (object)b : b.Take(n).ToArray();
                // The combined value is cast to short, so 0xFF 0xFE gives 0xFFFE, which is -2.
                case NcType.Short:  { var a = new short[n];  for (int i=0;i<n;i++) a[i] = (short)((b[2*i]<<8)|b[2*i+1]); return a; }
                case NcType.UShort: { var a = new ushort[n]; for (int i=0;i<n;i++) a[i] = (ushort)((b[2*i]<<8)|b[2*i+1]); return a; }
                case NcType.Int:    { var a = new int[n];    for (int i=0;i<n;i++) a[i] = BE32(b,4*i); return a; }
                case NcType.UInt:   { var a = new uint[n];   for (int i=0;i<n;i++) a[i] = (uint)BE32(b,4*i); return a; }
                case NcType.Float:  { var a = new float[n];  for (int i=0;i<n;i++) a[i] = BitConverter.Int32BitsToSingle(BE32(b,4*i)); return a; }
                case NcType.Double: { var a = new double[n]; for (int i=0;i<n;i++) a[i] = BitConverter.Int64BitsToDouble(BE64(b,8*i)); return a; }
                case NcType.Int64:  { var a = new long[n];   for (int i=0;i<n;i++) a[i] = BE64(b,8*i); return a; }
                case NcType.UInt64: { var a = new ulong[n];  for (int i=0;i<n;i++) a[i] = (ulong)BE64(b,8*i); return a; }
                default: throw new NotSupportedException(t.ToString());
            }
        }

        private static Array Decode(NcType t, byte[] b, int n, bool attribute)
        {
            var o = DecodeObj(t, b, n, attribute);
            // A string result, which comes only from a character attribute, is wrapped in a
            // one-element string array so callers always get an Array.
            return o as Array ?? new[] { (string)o };
        }

        private static int BE32(byte[] b, int i) => (b[i] << 24) | (b[i + 1] << 16) | (b[i + 2] << 8) | b[i + 3];
        /// <summary>
        /// Each half goes through uint so that a negative low word does not sign-extend into the
        /// high 32 bits.
        /// </summary>
        private static long BE64(byte[] b, int i) => ((long)(uint)BE32(b, i) << 32) | (uint)BE32(b, i + 4);

        /// <summary>
        /// Variable type that records where its data starts in the file and sends data reads back
        /// to the reader that parsed it.
        /// </summary>
        private sealed class V3Variable : NcVariable
        {
            internal NetCDF3Reader File;
            internal long Begin;
            internal long VSize;
            /// <summary>
            /// Each call seeks and reads the file again; nothing is cached.
            /// </summary>
            public override Array ReadRaw() => File.ReadVariable(this);
        }

        /// <summary>Big-endian reader over a stream.</summary>
        private sealed class BigEndianReader
        {
            private readonly Stream s;
            /// <summary>
            /// Scratch buffer shared by Int32 and Int64, so one instance must not be used from two
            /// threads at once.
            /// </summary>
            private readonly byte[] tmp = new byte[8];
            public BigEndianReader(Stream s) => this.s = s;
            public byte[] Bytes(int n)
            {
                var b = new byte[n];
                int done = 0;
                // Stream.Read may return fewer bytes than asked, so the read loops until n bytes
                // arrive or the stream ends.
                while (done < n)
                {
                    int r = s.Read(b, done, n - done);
                    if (r <= 0) throw new EndOfStreamException("NetCDF header truncated");
                    done += r;
                }
                return b;
            }
            /// <summary>
            /// Skipping moves Position directly, which needs a seekable stream.
            /// </summary>
            public void Skip(long n) => s.Position += n;
            public int Int32() { Fill(4); return BE32(tmp, 0); }
            public uint UInt32() => (uint)Int32();
            public long Int64() { Fill(8); return BE64(tmp, 0); }
            private void Fill(int n)
            {
                int done = 0;
                while (done < n)
                {
                    int r = s.Read(tmp, done, n - done);
                    if (r <= 0) throw new EndOfStreamException("NetCDF header truncated");
                    done += r;
                }
            }
        }
    }
}
