using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using GURU.Core.IO.Compression;
using ICSharpCode.SharpZipLib.BZip2;
using ICSharpCode.SharpZipLib.Lzw;
using Xunit;

namespace GURU.Core.Tests
{
    public class InflatorTests : IDisposable
    {
        static readonly string LzwPath = Path.Combine(AppContext.BaseDirectory, "Data", "Compression", "lines.txt.Z");
        /// <summary>
        /// Twelve ASCII characters then the bytes 1 through 12, so Header.Length is 24; the tests
        /// use that length to place splits and to find the second header.
        /// </summary>
        static readonly byte[] Header = Encoding.ASCII.GetBytes("AR2V0006.001").Concat(Enumerable.Range(1, 12).Select(i => (byte)i)).ToArray();
        static readonly byte[] FirstRecord = Record(Lines(0, 300), false), LastRecord = Record(Lines(600, 1000), true);
        // header, record, the header again, record, last record with a negative length
        static readonly byte[] Segmented = Header.Concat(FirstRecord).Concat(Header).Concat(Record(Lines(300, 600), false)).Concat(LastRecord).ToArray();
        /// <summary>
        /// Every decoder that handles Segmented must produce this: one header and then all 1000
        /// lines, because the repeated header is not copied.
        /// </summary>
        static readonly byte[] SegmentedOut = Header.Concat(Lines(0, 1000)).ToArray();
        readonly List<string> temps = new List<string>();

        // "line 0\n" .. "line 999\n" is the content of the .Z fixture (made with ncompress)
        static byte[] Lines(int from, int to) => Encoding.ASCII.GetBytes(string.Concat(Enumerable.Range(from, to - from).Select(i => "line " + i + "\n")));

        /// <summary>
        /// Prefixes the BZip2 data with its length as a big-endian 32-bit int, negated for the last
        /// record; for example, a 900-byte stream flagged last gets -900, which is written as FF FF
        /// FC 7C.
        /// </summary>
        static byte[] Record(byte[] plain, bool negative)
        {
            var bz = new MemoryStream();
            // Passing false leaves the destination open, so bz.Length and ToArray still work after
            // compressing; 9 is the block size.
            BZip2.Compress(new MemoryStream(plain), bz, false, 9);
            int n = negative ? -(int)bz.Length : (int)bz.Length;
            return new[] { (byte)(n >> 24), (byte)(n >> 16), (byte)(n >> 8), (byte)n }.Concat(bz.ToArray()).ToArray();
        }

        static byte[] GZip(byte[] plain)
        {
            var m = new MemoryStream();
            // leaveOpen keeps m usable after the using block, and that block must dispose the
            // GZipStream first so its trailer is written before ToArray.
            using (var gz = new GZipStream(m, CompressionMode.Compress, true)) gz.Write(plain);
            return m.ToArray();
        }

        /// <summary>
        /// Decoders must hand back their output rewound to 0, so this checks the position before
        /// taking the bytes.
        /// </summary>
        static byte[] All(MemoryStream s) { Assert.Equal(0, s.Position); return s.ToArray(); }

        string Temp(byte[] content) { string p = Path.GetTempFileName(); temps.Add(p); File.WriteAllBytes(p, content); return p; }

        public void Dispose() { foreach (string p in temps) File.Delete(p); }

        [Fact]
        public void GetCompressionProbesFilesAndStreams()
        {
            // pk is only the zip signature with no archive body, so the probe sees the magic but
            // there is nothing to unpack.
            byte[] gz = GZip(Lines(0, 10)), lzw = File.ReadAllBytes(LzwPath), pk = { 0x50, 0x4B, 3, 4 }, plain = Lines(0, 10);
            Assert.Equal(CompressionType.GZip, Inflator.GetCompression(Temp(gz)));
            Assert.Equal(CompressionType.LZW, Inflator.GetCompression(LzwPath));
            Assert.Equal(CompressionType.BZip, Inflator.GetCompression(Temp(Segmented)));
            Assert.Equal(CompressionType.PK, Inflator.GetCompression(Temp(pk)));
            Assert.Equal(CompressionType.Unknown, Inflator.GetCompression(Temp(plain)));
            // The 24 header bytes, the 4-byte length and one byte of BZip2 data are too few to
            // show the BZip2 signature, so the probe reports Unknown.
            Assert.Equal(CompressionType.Unknown, Inflator.GetCompression(Temp(Segmented.Take(29).ToArray())));
            // A path that does not exist gives Unknown rather than an exception.
            Assert.Equal(CompressionType.Unknown, Inflator.GetCompression(Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".missing")));
            var cases = new[] { (gz, CompressionType.GZip), (lzw, CompressionType.LZW), (Segmented, CompressionType.BZip), (pk, CompressionType.PK), (plain, CompressionType.Unknown), (new byte[] { 9, 9, 9 }, CompressionType.Unknown) };
            foreach (var (bytes, type) in cases)
            {
                // Starting at position 5 shows that the probe reads from the start and then leaves
                // the stream at 0, not where it found it.
                var m = new MemoryStream(bytes) { Position = 5 };
                Assert.Equal(type, Inflator.GetCompression(m));
                Assert.Equal(0, m.Position);
                Assert.Equal(bytes[0], m.ReadByte());
            }
        }

        [Fact]
        public void DecompressDispatchesOnTheProbedType()
        {
            byte[] text = Lines(0, 1000), pk = { 0x50, 0x4B, 3, 4 };
            Assert.Equal(text, All(Inflator.Decompress(Temp(GZip(text)))));
            Assert.Equal(text, All(Inflator.Decompress(LzwPath)));
            Assert.Equal(SegmentedOut, All(Inflator.Decompress(Temp(Segmented))));
            // PK data and unrecognised text are returned as their raw bytes, not decoded.
            Assert.Equal(pk, All(Inflator.Decompress(Temp(pk))));
            Assert.Equal(text, All(Inflator.Decompress(Temp(text))));
            // a truncated last record ends decoding; the records before it stay
            Assert.Equal(Header.Concat(Lines(0, 600)), All(Inflator.Decompress(Temp(Segmented.Take(Segmented.Length - 200).ToArray()))));
            // a negative length is read as its magnitude on the first record too
            Assert.Equal(Header.Concat(Lines(600, 1000)), All(Inflator.Decompress(Temp(Header.Concat(LastRecord).ToArray()))));
        }

        [Fact]
        public void DecompressBZIPChunkDecodesOneRecordPerCall()
        {
            // Each call consumes one record plus any header in front of it; it returns false after
            // decoding the record whose length is negative.
            var input = new MemoryStream(Segmented);
            var output = new MemoryStream();
            Assert.True(Inflator.DecompressBZIPChunk(ref input, ref output));
            Assert.Equal(Header.Concat(Lines(0, 300)), All(output));
            // Moving the position shows that later calls append at the end of output and do not
            // touch Position.
            output.Position = 5;
            Assert.True(Inflator.DecompressBZIPChunk(ref input, ref output));
            // The third call decodes the last record, so output is complete even though the call
            // returns false.
            Assert.False(Inflator.DecompressBZIPChunk(ref input, ref output));
            Assert.Equal(5, output.Position);
            Assert.Equal(SegmentedOut, output.ToArray());
            // an incomplete record is left undecoded and asks for more input; once the rest is
            // appended, decoding resumes with that record (after a copied or a skipped header)
            foreach (int split in new[] { Header.Length + 100, 2 * Header.Length + FirstRecord.Length + 100 })
            {
                // The first split ends 100 bytes into the first record, and the second ends 100
                // bytes into the second record.
                input = new MemoryStream();
                input.Write(Segmented, 0, split);
                input.Position = 0;
                output = new MemoryStream();
                while (Inflator.DecompressBZIPChunk(ref input, ref output)) { }
                // The test split > 200 tells the two cases apart: the first split decodes only the
                // header, the second decodes the header and the first record.
                Assert.Equal(split > 200 ? Header.Concat(Lines(0, 300)) : Header, output.ToArray());
                // The input position marks where the undecoded record starts; the rest of the data
                // is appended at the end and the position is put back so the next call resumes
                // there.
                long at = input.Position;
                input.Seek(0, SeekOrigin.End);
                input.Write(Segmented, split, Segmented.Length - split);
                input.Position = at;
                while (Inflator.DecompressBZIPChunk(ref input, ref output)) { }
                Assert.Equal(SegmentedOut, output.ToArray());
            }
        }

        [Fact]
        public void DecompressRemainingParallelDecodesCompleteRecordsAndReturnsTheLeftover()
        {
            var output = new MemoryStream();
            // secondHeader is the offset of the repeated header, and leftover is the offset where
            // LastRecord begins.
            int secondHeader = Header.Length + FirstRecord.Length, leftover = Segmented.Length - LastRecord.Length;
            // With the range ending 10 bytes past the second header, only the first record is
            // complete, so the call returns the offset of the unconsumed second header.
            Assert.Equal(secondHeader, Inflator.DecompressRemainingParallel(Segmented, 0, secondHeader + 10, output, 2));
            Assert.Equal(Header.Concat(Lines(0, 300)), All(output));
            // The second header is skipped and record two is decoded; the last record is cut 100
            // bytes short, so the call returns its start.
            Assert.Equal(leftover, Inflator.DecompressRemainingParallel(Segmented, secondHeader, Segmented.Length - 100, output, 2));
            Assert.Equal(Header.Concat(Lines(0, 600)), All(output));
            output.Position = 7;
            // Given the full range, the call returns the array's end and appends the last record
            // without moving the output position.
            Assert.Equal(Segmented.Length, Inflator.DecompressRemainingParallel(Segmented, leftover, Segmented.Length, output, 0));
            Assert.Equal(7, output.Position);
            Assert.Equal(SegmentedOut, output.ToArray());
        }

        static void Chunks(Func<MemoryStream, bool> call, byte[] expected)
        {
            // Output starts at position 3 so the checks below can show that chunks append at the
            // end and leave Position alone.
            var output = new MemoryStream { Position = 3 };
            int calls = 0;
            // Each call that returns true must have appended between 1 and 4096 bytes; the final
            // call, which returns false, is not measured.
            for (long before = 0; call(output); before = output.Length, calls++) Assert.InRange(output.Length - before, 1, 4096);
            // The 8890 bytes of Lines(0, 1000) cannot fit into two 4096-byte chunks, so at least
            // three appending calls are required.
            Assert.True(calls >= 3);
            Assert.Equal(3, output.Position);
            Assert.Equal(expected, output.ToArray());
        }

        [Fact]
        public void GZipAndLZWChunksAppendAtMost4096BytesPerCall()
        {
            byte[] text = Lines(0, 1000);
            // Each decoder stream is captured once by its lambda and passed by ref on every call,
            // so decoding state carries across the loop in Chunks.
            var gz = new GZipStream(new MemoryStream(GZip(text)), CompressionMode.Decompress);
            var lzw = new LzwInputStream(new MemoryStream(File.ReadAllBytes(LzwPath)));
            Chunks(o => Inflator.DecompressGZipChunk(ref gz, ref o), text);
            Chunks(o => Inflator.DecompressLZWChunk(ref lzw, ref o), text);
        }
    }
}
