/*
 * Detects a compression format from leading bytes, of a file or a MemoryStream, and decompresses
 * into MemoryStreams positioned for reading. Whole-file methods cover GZip, LZW and segmented
 * BZip2; any other format comes back as the raw bytes. Segmented BZip2 is a 24-byte header
 * followed by records, each led by a 4-byte signed length whose magnitude is used, and later
 * records may be preceded by another header, which is skipped. The Chunk methods and
 * DecompressRemainingParallel decode incrementally: they append to the end of outStream and
 * restore its Position, so a reader of outStream keeps its place while data is added.
 */
using ICSharpCode.SharpZipLib.BZip2;
using ICSharpCode.SharpZipLib.GZip;
using ICSharpCode.SharpZipLib.Lzw;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading.Tasks;

namespace GURU.Core.IO.Compression
{
    /// <summary>
    ///  Detects and decompresses GZip, LZW and segmented BZip2 files.
    /// </summary>
    public class Inflator
    {
        /// <summary>
        /// Two-byte markers are compared against the first bytes of the input; BZIPMagic is instead
        /// compared after a 24-byte header and a 4-byte length. GZip and LZW share their first
        /// byte, so only the second byte separates them.
        /// </summary>
        private static byte[] PKMagic = { 0x50, 0x4B };
        private static byte[] GZipMagic = { 0x1F, 0x8B };
        private static byte[] LZWMagic = { 0x1F, 0x9D };
        private static byte[] BZIPMagic = { 0x42, 0x5A };
        private static byte[] NEXRADMagic = { 0x41, 0x52, 0x32, 0x56 };
        private static byte[] LegacyNEXRADMagic = { 0x41, 0x52, 0x43, 0x48 };

        /// <summary>
        /// Each returned stream is at Position 0.
        /// </summary>
        public static MemoryStream Decompress(string filePath)
        {
            CompressionType compType = GetCompression(filePath);
            switch(compType)
            {
                case CompressionType.GZip:
                    return DecompressGZIP(filePath);
                case CompressionType.LZW:
                    return DecompressLZW(filePath);
                case CompressionType.BZip:
                    return DecompressSegmentedBZIP(filePath);
                // PK and Unknown both land here, so the file's bytes come back undecoded.
                default:
                    {
                        byte[] bytes = System.IO.File.ReadAllBytes(filePath);

                        return new MemoryStream(bytes);
                    }                                            
            }
        }

        /// <summary>
        /// The first 24 bytes are copied unchanged into the output, followed by the decoded records
        /// in file order.
        /// </summary>
        public static MemoryStream DecompressSegmentedBZIP(string filePath)
        {
            byte[] bytes = System.IO.File.ReadAllBytes(filePath);
            MemoryStream memStreamIn = new MemoryStream(bytes);
            MemoryStream memStreamOut = new MemoryStream();
            BinaryReaderBE br = new BinaryReaderBE(memStreamIn);
            byte[] header = br.ReadBytes(24);
            int recordSize = 0;
            bool finishedEarly = false;

            memStreamOut.Write(header, 0, header.Length);
           
                // The first length is read before the loop so that each pass starts with the
                // length of the record it decodes.
                recordSize = br.ReadInt32();
            
            while (memStreamIn.Position < memStreamIn.Length)
            {
                try
                {
                    // Only the magnitude counts: -1234 is used as 1234.
                    if (recordSize < 0)
                    {
                        recordSize = recordSize * -1;
                    }

                    // Passing false keeps memStreamOut open, so later records can be appended to
                    // it.
                    BZip2.Decompress(new MemoryStream(br.ReadBytes(recordSize)), memStreamOut, false);

                    if (memStreamIn.Position < memStreamIn.Length)
                    {
                        // The next four bytes are only peeked at; a matching marker means a
                        // 24-byte header, which is skipped rather than copied, since only the
                        // first header goes to the output.
                        byte[] bytesAhead = br.ReadBytes(4);
                        //back up 4 bytes
                        memStreamIn.Position = memStreamIn.Position - 4;

                        if (bytesAhead.SequenceEqual(NEXRADMagic) || bytesAhead.SequenceEqual(LegacyNEXRADMagic))
                        {
                            //skip ahead 24 bytes
                            br.ReadBytes(24);
                        }

                        recordSize = br.ReadInt32();
                    }
                }
                catch
                {
                    // Any failure ends decoding, and whatever was decoded up to that point is
                    // still returned.
                    finishedEarly = true;
                }

                if (finishedEarly)
                { break; }
            }

            // Rewound so callers read from the start.
            memStreamOut.Position = 0;
            return memStreamOut;
        }

        /// <summary>
        /// Decodes one record at inStream's current position and appends it to outStream. Returns
        /// true when more input follows the record.
        /// </summary>
        public static bool DecompressBZIPChunk(ref MemoryStream inStream, ref MemoryStream outStream)
        {
            BinaryReaderBE br = new BinaryReaderBE(inStream);
            // The position is saved and restored before each return, so appending does not move
            // outStream's reader.
            long returnPosition = outStream.Position;
            outStream.Position = outStream.Length;

            byte[] bytesAhead = br.ReadBytes(4);
            // The four bytes are only peeked at, so the length read below starts at the right
            // place when there is no header.
            inStream.Position = inStream.Position - 4;

            if (bytesAhead.SequenceEqual(NEXRADMagic) || bytesAhead.SequenceEqual(LegacyNEXRADMagic))
            {
                // Position 0 means the header opens the stream, so it is copied to the output; a
                // header found later in the stream is skipped.
                if (inStream.Position == 0)
                {
                    outStream.Write(br.ReadBytes(24),0,24);
                }
                else
                {
                    br.ReadBytes(24);
                }
            }

            int recordSize = br.ReadInt32();

            if (recordSize < 0)
            { recordSize = recordSize * -1; }

            // Only a record whose bytes are all present is decoded; otherwise false is returned so
            // the caller can wait for more input, with inStream back at the record's length.
            if (inStream.Position + recordSize <= inStream.Length)
            {
                // A corrupt record is ignored. inStream has already moved past it, because
                // ReadBytes ran before Decompress, and any partial output stays in outStream.
                try
                {
                    BZip2.Decompress(new MemoryStream(br.ReadBytes(recordSize)), outStream, false);
                }
                catch
                {

                }                
                outStream.Position = returnPosition;
                // This is also false when the record ended exactly at the end of the input, so
                // false alone does not tell an incomplete record from the end of the data.
                return inStream.Position < inStream.Length;
            }
            else
            {
                // If a header was just consumed, this leaves inStream past it, at the length. The
                // next call therefore does not write the header a second time.
                inStream.Position = inStream.Position - 4;
                outStream.Position = returnPosition;
                return false;
            }

        }

        /// <summary>
        /// Frames the segmented-BZip2 records in data[start..end) without copying them,
        /// decompresses the records on parallel threads and appends the results in order to
        /// outStream, preceded by the 24-byte archive header when it sits at the start of data.
        /// An incomplete final record is left unread; returns the position just past the last
        /// complete record so the caller keeps the leftover for the next chunk.
        /// </summary>
        public static int DecompressRemainingParallel(byte[] data, int start, int end, MemoryStream outStream, int maxDegreeOfParallelism)
        {
            // Frame the records (bounds only — no copying) and note any headers.
            List<BZipRecord> records = new List<BZipRecord>();
            // Captured only when the header sits at offset 0 of data. A header at a later start,
            // even the first one in the call, is skipped and not written.
            byte[] firstHeader = null;

            int p = start;
            while (p < end)
            {
                // HasMagic checks bounds itself, so the header test is safe near end.
                bool isHeader = HasMagic(data, p, end, NEXRADMagic) || HasMagic(data, p, end, LegacyNEXRADMagic);
                if (isHeader)
                {
                    // A header cut off by end stops framing with p still on it, so the returned
                    // position keeps it for the next call.
                    if (p + 24 > end) { break; }
                    if (p == 0)
                    {
                        firstHeader = new byte[24];
                        Buffer.BlockCopy(data, 0, firstHeader, 0, 24);
                    }
                    p += 24;
                }

                if (p + 4 > end) { break; }
                // The length is read most-significant byte first: bytes 00 00 12 34 give 4660, and
                // a first byte of 0x80 or above gives a negative value.
                int length = (data[p] << 24) | (data[p + 1] << 16) | (data[p + 2] << 8) | data[p + 3];

                // 0xFFFFEDCC, which is -4660, becomes 4660.
                if (length < 0) { length = -length; }
                if (length < 0)
                {
                    // 0x80000000 magnitude overflows; end of usable data
                    break;
                }

                int recordOffset = p + 4;
                // The long cast keeps offset plus length from overflowing int. Breaking here
                // leaves p at the length prefix, or past a header already consumed.
                if ((long)recordOffset + length > end) { break; }

                records.Add(new BZipRecord { Offset = recordOffset, Length = length });
                // p moves only past complete records, so the returned value marks where the unread
                // remainder begins.
                p = recordOffset + length;
            }

            // Decompress the records in parallel into per-record buffers.
            byte[][] outputs = new byte[records.Count][];

            // Values below 1 become 1, including 0 (which ParallelOptions rejects) and -1, so a
            // non-positive argument decodes the records one at a time.
            ParallelOptions options = new ParallelOptions { MaxDegreeOfParallelism = System.Math.Max(1, maxDegreeOfParallelism) };

            // Each iteration writes only its own outputs slot, so no locking is needed, and the
            // index keeps the records in their original order.
            Parallel.For(0, records.Count, options, i =>
            {
                // Initial capacity is eight times the compressed size with a 4096-byte floor; the
                // stream grows beyond that as needed.
                MemoryStream buffer = new MemoryStream(System.Math.Max(4096, records[i].Length * 8));

                try
                {
                    // The MemoryStream wraps a slice of data without copying it; false makes the
                    // wrapper read-only.
                    using (MemoryStream recordStream = new MemoryStream(data, records[i].Offset, records[i].Length, false))
                    {
                        BZip2.Decompress(recordStream, buffer, false);
                    }
                }
                catch
                {
                    // a torn/corrupt block yields a partial record, same as the streaming path
                }
                
                // Stored even after a failure, so every slot holds an array, possibly partial or
                // empty.
                outputs[i] = buffer.ToArray();
            });

            // Append in order, with the 24-byte header (if any) ahead of the records.
            long savedPosition = outStream.Position;
            // Appends at the end, and the saved position is restored before returning.
            outStream.Position = outStream.Length;

            long totalBytes = (firstHeader != null ? 24 : 0);
            foreach (byte[] output in outputs) { totalBytes += output.Length; }

            // Capacity is raised once to the exact total, which avoids repeated regrowth while the
            // pieces are written.
            if (outStream.Capacity < outStream.Length + totalBytes)
            {
                outStream.Capacity = (int)(outStream.Length + totalBytes);
            }

            if (firstHeader != null)
            {
                outStream.Write(firstHeader, 0, 24);
            }

            for (int i = 0; i < outputs.Length; i++)
            {
                outStream.Write(outputs[i], 0, outputs[i].Length);
            }

            outStream.Position = savedPosition;
            // Callers keep data[p..end) and prepend it to the next chunk.
            return p;
        }

        /// <summary>
        /// Only the first four bytes of magic are compared, so it fits the 4-byte header markers.
        /// The bounds test comes first, so a short tail never indexes past end.
        /// </summary>
        private static bool HasMagic(byte[] b, int pos, int end, byte[] magic)
        {
            return pos + 4 <= end &&
                   b[pos] == magic[0] && b[pos + 1] == magic[1] &&
                   b[pos + 2] == magic[2] && b[pos + 3] == magic[3];
        }

        /// <summary>
        /// Holds bounds inside the shared data array, so records are framed without being copied.
        /// </summary>
        private struct BZipRecord
        {
            public int Offset;
            public int Length;
        }

        public static MemoryStream DecompressGZIP(string filePath)
        {
            byte[] bytes = System.IO.File.ReadAllBytes(filePath);
            return DecompressGZIP(bytes);
        }


        /// <summary>
        /// Reads in 4096-byte pieces until Read returns 0, then rewinds the result for the caller.
        /// </summary>
        public static MemoryStream DecompressGZIP(byte[] content)
        {
            int _sizeMax = 4096;
            GZipStream gzReader = new GZipStream(new MemoryStream(content), CompressionMode.Decompress);

            MemoryStream msRet = new MemoryStream();
            byte[] buffer = new byte[_sizeMax];
            int bytesRead = 0;
            do
            {
                bytesRead = gzReader.Read(buffer, 0, _sizeMax);
                if (bytesRead > 0)
                {
                    msRet.Write(buffer, 0, bytesRead);
                }
            } while (bytesRead > 0);

            msRet.Position = 0;

            return msRet;
        }

        /// <summary>
        /// Moves at most 4096 bytes per call. A false result means Read returned 0, which is the
        /// end of the compressed stream.
        /// </summary>
        public static bool DecompressGZipChunk(ref GZipStream inStream, ref MemoryStream outStream)
        {
            int _sizeMax = 4096;
            long returnPosition = outStream.Position;
            outStream.Position = outStream.Length;
            byte[] buffer = new byte[_sizeMax];
            int bytesRead = inStream.Read(buffer, 0, _sizeMax);

            if (bytesRead > 0)
            {
                outStream.Write(buffer, 0, bytesRead);
            }
            
            outStream.Position = returnPosition;
            return (bytesRead > 0);
        }

        /// <summary>
        /// Uses SharpZipLib's LzwInputStream, reading until Read returns 0.
        /// </summary>
        public static MemoryStream DecompressLZW(string filePath)
        {
            byte[] buffer = new byte[4096];

            byte[] bytes = System.IO.File.ReadAllBytes(filePath);

            MemoryStream msOut = new MemoryStream();
            LzwInputStream lzw = new LzwInputStream(new MemoryStream(bytes));

            int uncompressedBytes = 0;
            while ((uncompressedBytes = lzw.Read(buffer, 0, buffer.Length)) > 0)
            {
                msOut.Write(buffer, 0, uncompressedBytes);
            }

            msOut.Position = 0;
            return msOut;
        }

        /// <summary>
        /// Works like DecompressGZipChunk: at most 4096 bytes are appended per call, and false
        /// means the input is exhausted.
        /// </summary>
        public static bool DecompressLZWChunk(ref LzwInputStream inStream, ref MemoryStream outStream)
        {
            int _sizeMax = 4096;
            long returnPosition = outStream.Position;
            outStream.Position = outStream.Length;
            byte[] buffer = new byte[_sizeMax];
            int bytesRead = inStream.Read(buffer, 0, _sizeMax);

            if (bytesRead > 0)
            {
                outStream.Write(buffer, 0, bytesRead);
            }

            outStream.Position = returnPosition;
            return (bytesRead > 0);
        }

        /// <summary>
        /// Probes up to 30 bytes. A file that cannot be opened or read yields Unknown instead of an
        /// exception.
        /// </summary>
        public static CompressionType GetCompression(string filePath)
        {
            byte[] bytes = new byte[30];
            int nRead = 0;
            try
            {
                // FileShare.Delete as well as Read/Write so that other holders of the file don't
                // block the probe. Best-effort; never let a probe fail the file.
                using (FileStream fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                {
                    // a local read can return fewer bytes than requested, so loop until filled
                    int nReadThis;
                    // A read can return fewer bytes than asked, so reading continues until 30
                    // bytes are in or Read returns 0.
                    while (nRead < bytes.Length && (nReadThis = fs.Read(bytes, nRead, bytes.Length - nRead)) > 0)
                    {
                        nRead += nReadThis;
                    }
                }
            }
            catch
            {
                return CompressionType.Unknown;
            }

            // The checks run in order and the first match wins. A file shorter than 2 bytes always
            // ends as Unknown.
            if (nRead >= 2 && bytes[0] == PKMagic[0] && bytes[1] == PKMagic[1])
            {
                return CompressionType.PK;
            }

            if (nRead >= 2 && bytes[0] == GZipMagic[0] && bytes[1] == GZipMagic[1])
            {
                return CompressionType.GZip;
            }

            if (nRead >= 2 && bytes[0] == LZWMagic[0] && bytes[1] == LZWMagic[1])
            {
                return CompressionType.LZW;
            }
            // The 24-byte header plus the 4-byte first length put the BZip2 marker at offsets 28
            // and 29, so this check needs all 30 bytes.
            if (nRead >= 30 && bytes[28] == BZIPMagic[0] && bytes[29] == BZIPMagic[1])
            {
                return CompressionType.BZip;
            }

            return CompressionType.Unknown;
        }
        

        /// <summary>
        /// The reader is built with leaveOpen set to true, so br.Close does not close m. Every exit
        /// rewinds m to 0.
        /// </summary>
        public static CompressionType GetCompression(MemoryStream m)
        {
            BinaryReader br = new BinaryReader(m, System.Text.Encoding.UTF8, true);
            try
            {
                br.BaseStream.Position = 0;
                if (br.ReadBytes(2).SequenceEqual(PKMagic))
                {
                    br.BaseStream.Position = 0;
                    br.Close();
                    return CompressionType.PK;
                }

                br.BaseStream.Position = 0;
                if (br.ReadBytes(2).SequenceEqual(GZipMagic))
                {
                    br.BaseStream.Position = 0;
                    br.Close();
                    return CompressionType.GZip;
                }

                br.BaseStream.Position = 0;
                if (br.ReadBytes(2).SequenceEqual(LZWMagic))
                {
                    br.BaseStream.Position = 0;
                    br.Close();
                    return CompressionType.LZW;
                }

                br.BaseStream.Position = 0;
                // This uses the same layout as the file probe. A stream too short for ReadInt32
                // throws EndOfStreamException, which falls through to Unknown.
                br.ReadBytes(24); //Skip archive 2 header
                br.ReadInt32(); //Skip first block size
                if (br.ReadBytes(2).SequenceEqual(BZIPMagic))
                {
                    br.BaseStream.Position = 0;
                    br.Close();
                    return CompressionType.BZip;
                }
            }
            catch
            {
                
            }

            // On the Unknown path the stream is also rewound, so callers can read it from the
            // start.
            br.BaseStream.Position = 0;
            br.Close();
            return CompressionType.Unknown;
        }
    }

    /// <summary>
    /// This class contains constants used for LZW
    /// </summary>
    public sealed class LzwConstants
    {
        /// <summary>
        /// Magic number found at start of LZW header: 0x1f 0x9d.
        /// </summary>
        public const int MAGIC = 0x1f9d;

        /// <summary>
        /// Maximum number of bits per code
        /// </summary>
        public const int MAX_BITS = 16;

        /// <summary>
        /// Bit mask for code bits - 5 bits
        /// </summary>
        public const int BIT_MASK = 0x1f;

        /// <summary>
        /// Masks 0x20 of the 3rd header byte
        /// </summary>
        public const int EXTENDED_MASK = 0x20;

        /// <summary>
        /// Mask 0x60 of the 3rd header byte
        /// </summary>
        public const int RESERVED_MASK = 0x60;

        /// <summary>
        /// Mask for the block mode byte
        /// </summary>
        public const int BLOCK_MODE_MASK = 0x80;

        /// <summary>
        /// LZW file header size (in bytes)
        /// </summary>
        public const int HDR_SIZE = 3;

        /// <summary>
        /// Initial number of bits per code
        /// </summary>
        public const int INIT_BITS = 9;

        /// <summary>
        /// The private constructor stops instances; the class only groups the constants.
        /// </summary>
        private LzwConstants()
        {
        }
    }
}
