/*
 * Decodes an in-memory PNG that holds one non-interlaced grayscale image into unfiltered row
 * bytes. The constructor checks the signature and walks the chunks, verifying each CRC. It reads
 * width, height, color type and interlace from IHDR and appends every IDAT payload to one buffer
 * until IEND. That buffer is inflated in one pass into rows that each start with a filter-type
 * byte. Each row is then unfiltered against the row above it and stored both in one flat array and
 * as its own array, with samples kept in the byte order they have in the stream.
 */
using System;
using System.IO;
using System.IO.Compression;

namespace GURU.Core.IO.Files
{
    public class GrayscalePNG
    {
        public int Width;
        public int Height;
        public byte BytesPerPixel;
        /// <summary>
        /// Same bytes as ImageData2D, held in one array of Height * Width * BytesPerPixel bytes.
        /// </summary>
        public byte[] ImageData;
        public byte[][] ImageData2D;

        const int IHDR = 0x49484452;
        const int IDAT = 0x49444154;
        const int IEND = 0x49454e44;

        public GrayscalePNG(byte[] buffer, byte BitDepth)
            : this(buffer, 0, buffer.Length, BitDepth)
        {
        }

        public GrayscalePNG(byte[] buf, int offset, int count, byte BitDepth)
        {
            // Integer division: BitDepth 16 gives 2 bytes per pixel and 8 gives 1, while any depth
            // below 8 gives 0 and is rejected.
            int bpp = BitDepth / 8;
            if (bpp < 1) throw new NotSupportedException("bit depths below 8 are not supported");
            BytesPerPixel = (byte)bpp;
            int end = offset + count;
            // The first eight bytes must be the PNG signature; count < 8 is tested first so that a
            // short range fails with this message instead of reading past it.
            if (count < 8 || buf[offset] != 0x89 || buf[offset + 1] != 0x50 || buf[offset + 2] != 0x4e || buf[offset + 3] != 0x47 ||
                buf[offset + 4] != 0x0D || buf[offset + 5] != 0x0A || buf[offset + 6] != 0x1A || buf[offset + 7] != 0x0A)
                throw new InvalidDataException("this is not a png");

            var data = new byte[count]; // upper bound for the concatenated IDAT data
            int dataOffset = 0;
            // Stays -1 until an IHDR is seen, so a stream without IHDR fails the grayscale check
            // after the loop.
            int colorType = -1;
            int interlace = 0;

            int pos = offset + 8;
            // Each chunk is a 4-byte length, a 4-byte type, the data and a 4-byte CRC; the loop
            // needs at least the length and type to remain in range.
            while (pos + 8 <= end)
            {
                int chunkLen = BE32(buf, pos);
                int chunkType = BE32(buf, pos + 4);
                int data0 = pos + 8;
                // Rejects a negative length (top bit set) or a chunk whose data plus CRC would run
                // past the end of the given range.
                if (chunkLen < 0 || data0 + chunkLen + 4 > end) throw new InvalidDataException("corrupt png chunk");
                // The CRC covers the type field and the data, hence chunkLen + 4 bytes starting at
                // pos + 4; the stored value is compared as the signed int returned by BE32.
                if ((int)Force.Crc32.Crc32Algorithm.Compute(buf, pos + 4, chunkLen + 4) != BE32(buf, data0 + chunkLen))
                    throw new InvalidDataException("png chunk CRC mismatch at byte " + (pos - offset));
                switch (chunkType)
                {
                    case IHDR:
                        Width = BE32(buf, data0);
                        Height = BE32(buf, data0 + 4);
                        colorType = buf[data0 + 9];
                        interlace = buf[data0 + 12];
                        break;
                    case IDAT:
                        // The zlib stream may be split across many IDAT chunks, so their payloads
                        // are concatenated in file order.
                        Buffer.BlockCopy(buf, data0, data, dataOffset, chunkLen);
                        dataOffset += chunkLen;
                        break;
                    case IEND:
                        pos = end;
                        break;
                }
                if (chunkType == IEND) break;
                // Any other chunk type is ignored; the next chunk starts after this one's data and
                // CRC.
                pos = data0 + chunkLen + 4;
            }
            if (colorType != 0) throw new NotSupportedException("only grayscale png is supported");
            if (interlace != 0) throw new NotSupportedException("interlaced png is not supported");

            // Example: Width 100 at 16 bits gives rowBytes 200, and the inflated stream must then
            // hold Height rows of 201 bytes, with one filter byte before each row.
            int rowBytes = Width * bpp;
            byte[] all = new byte[(long)Height * (rowBytes + 1)];
            // DeflateStream expects raw deflate data, so the two zlib header bytes are skipped;
            // reading stops once every row is filled, so nothing after the deflate data is needed.
            using (var ms = new MemoryStream(data, 2, dataOffset - 2, false)) // skip 2-byte zlib header
            using (var ds = new DeflateStream(ms, CompressionMode.Decompress))
            {
                int got = 0;
                int r;
                while (got < all.Length && (r = ds.Read(all, got, all.Length - got)) > 0) got += r;
                if (got < all.Length) throw new InvalidDataException("png image data is truncated");
            }
            ImageData = new byte[(long)Height * rowBytes]; // the unfiltered rows, one after another
            ImageData2D = new byte[Height][];
            // Starts as zeros, which is what Up, Average and Paeth assume above the first row;
            // afterwards it holds the previous unfiltered row.
            byte[] prev = new byte[rowBytes];
            int src = 0;
            for (int y = 0; y < Height; y++)
            {
                // Types 0 to 4 are None, Sub, Up, Average and Paeth; each adds a predictor to the
                // stored byte modulo 256, with the left neighbour taken bpp bytes back and zero
                // for the first pixel.
                byte type = all[src++];
                byte[] row = new byte[rowBytes];
                switch (type)
                {
                    case 0:
                        Buffer.BlockCopy(all, src, row, 0, rowBytes);
                        break;
                    case 1:
                        for (int i = 0; i < bpp; i++) row[i] = all[src + i];
                        for (int i = bpp; i < rowBytes; i++) row[i] = (byte)(all[src + i] + row[i - bpp]);
                        break;
                    case 2:
                        for (int i = 0; i < rowBytes; i++) row[i] = (byte)(all[src + i] + prev[i]);
                        break;
                    case 3:
                        for (int i = 0; i < bpp; i++) row[i] = (byte)(all[src + i] + (prev[i] >> 1));
                        for (int i = bpp; i < rowBytes; i++) row[i] = (byte)(all[src + i] + ((row[i - bpp] + prev[i]) >> 1));
                        break;
                    case 4:
                        for (int i = 0; i < bpp; i++) row[i] = (byte)(all[src + i] + prev[i]);
                        for (int i = bpp; i < rowBytes; i++)
                        {
                            // a is left, b is above, c is above-left; the predictor is whichever
                            // lies closest to a + b - c, with ties going to a, then b. Example: a
                            // 10, b 20, c 15 gives pa 5, pb 5, pc 0, so c (15) is chosen.
                            int a = row[i - bpp], b = prev[i], c = prev[i - bpp];
                            int pa = b - c, pb = a - c, pc = pa + pb;
                            if (pa < 0) pa = -pa;
                            if (pb < 0) pb = -pb;
                            if (pc < 0) pc = -pc;
                            int pr = pa <= pb && pa <= pc ? a : pb <= pc ? b : c;
                            row[i] = (byte)(all[src + i] + pr);
                        }
                        break;
                    default:
                        throw new InvalidDataException("bad png filter type " + type);
                }
                ImageData2D[y] = row;
                Buffer.BlockCopy(row, 0, ImageData, y * rowBytes, rowBytes);
                prev = row;
                // The filter byte was already consumed by src++, so only the row's data bytes are
                // skipped here.
                src += rowBytes;
            }
        }

        /// <summary>
        /// Reads four bytes as a big-endian signed int; e.g. 0, 0, 1, 0 gives 256, and a first byte
        /// of 0x80 or more gives a negative value.
        /// </summary>
        static int BE32(byte[] b, int i)
        {
            return (b[i] << 24) | (b[i + 1] << 16) | (b[i + 2] << 8) | b[i + 3];
        }
    }
}
