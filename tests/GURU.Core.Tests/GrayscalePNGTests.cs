/*
 * Builds grayscale PNG files by hand and checks that GrayscalePNG decodes them, including a file
 * embedded inside a larger buffer. It also checks that bad checksums, colour images and a broken
 * signature are rejected. Png applies the forward PNG row filters, compresses with zlib and frames
 * the chunks with CRC32, so decoding must undo all five filters and join the split IDAT data.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using Force.Crc32;
using GURU.Core.IO.Files;
using Xunit;

namespace GURU.Core.Tests
{
    public class GrayscalePNGTests
    {
        static byte[] BE(int v) => new[] { (byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v };

        static byte[] Chunk(string type, byte[] data)
        {
            byte[] body = Encoding.ASCII.GetBytes(type).Concat(data).ToArray();
            // A chunk is its data length, then type and data, then the CRC32 of type and data
            // together.
            return BE(data.Length).Concat(body).Concat(BE((int)Crc32Algorithm.Compute(body))).ToArray();
        }

        static int Paeth(int a, int b, int c)
        {
            // Picks whichever of left, above and upper-left is closest to a + b - c, preferring a
            // and then b on ties.
            int p = a + b - c, pa = Math.Abs(p - a), pb = Math.Abs(p - b), pc = Math.Abs(p - c);
            return pa <= pb && pa <= pc ? a : pb <= pc ? b : c;
        }

        // Row y is filtered with filter y % 5; the zlib data is split over two IDAT chunks.
        static byte[] Png(byte[][] rows, int width, byte depth, byte colorType = 0)
        {
            int bpp = depth / 8;
            var raw = new MemoryStream();
            for (int y = 0; y < rows.Length; y++)
            {
                // Filters 0 to 4 are None, Sub, Up, Average and Paeth, so the cycle repeats every
                // fifth row.
                int f = y % 5;
                raw.WriteByte((byte)f);
                for (int i = 0; i < rows[y].Length; i++)
                {
                    // a is the byte bpp positions to the left, b the byte above and c the one
                    // above-left, each 0 outside the image; with 16-bit data bpp is 2, so a is the
                    // matching byte of the previous pixel.
                    int a = i >= bpp ? rows[y][i - bpp] : 0, b = y > 0 ? rows[y - 1][i] : 0, c = i >= bpp && y > 0 ? rows[y - 1][i - bpp] : 0;
                    // The cast to byte wraps the difference mod 256, so 0 - 250 gives 6, which the
                    // decoder must add back with the same wrap.
                    raw.WriteByte((byte)(rows[y][i] - (f == 0 ? 0 : f == 1 ? a : f == 2 ? b : f == 3 ? (a + b) / 2 : Paeth(a, b, c))));
                }
            }
            var z = new MemoryStream();
            // leaveOpen keeps z readable after disposing the zlib stream flushes its data.
            using (var zs = new ZLibStream(z, CompressionLevel.Optimal, true)) zs.Write(raw.ToArray());
            byte[] idat = z.ToArray();
            // IHDR holds width, height, bit depth and colour type, then zero for the compression,
            // filter and interlace methods.
            byte[] ihdr = BE(width).Concat(BE(rows.Length)).Concat(new byte[] { depth, colorType, 0, 0, 0 }).ToArray();
            return new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A }.Concat(Chunk("IHDR", ihdr))
                .Concat(Chunk("IDAT", idat.Take(idat.Length / 2).ToArray())).Concat(Chunk("IDAT", idat.Skip(idat.Length / 2).ToArray()))
                .Concat(Chunk("IEND", new byte[0])).ToArray();
        }

        // Few distinct values, so Paeth meets ties, and extremes, so the sums wrap.
        static byte[][] Rows(int height, int rowBytes)
        {
            // A fixed seed gives the same rows on every run.
            var r = new Random(7);
            byte[] values = { 0, 50, 100, 150, 200, 250 };
            return Enumerable.Range(0, height).Select(_ => Enumerable.Range(0, rowBytes).Select(i => values[r.Next(6)]).ToArray()).ToArray();
        }

        [Fact]
        public void EightAndSixteenBitImagesDecodeThroughAllFiveFilters()
        {
            byte[][] rows8 = Rows(30, 16);
            var png8 = new GrayscalePNG(Png(rows8, 16, 8), 8);
            Assert.Equal((16, 30, 1), (png8.Width, png8.Height, (int)png8.BytesPerPixel));
            // 30 rows run through the five filters six times.
            Assert.Equal(rows8, png8.ImageData2D);
            Assert.Equal(rows8.SelectMany(r => r), png8.ImageData);

            byte[][] rows16 = Rows(10, 12);
            // With three bytes before and five after, offset 3 and a length of file.Length - 8
            // cover exactly the PNG.
            byte[] file = new byte[3].Concat(Png(rows16, 6, 16)).Concat(new byte[5]).ToArray();
            var png16 = new GrayscalePNG(file, 3, file.Length - 8, 16);
            // Twelve bytes a row over six pixels gives two bytes per pixel.
            Assert.Equal((6, 10, 2), (png16.Width, png16.Height, (int)png16.BytesPerPixel));
            Assert.Equal(rows16, png16.ImageData2D);
        }

        [Fact]
        public void CorruptOrNonGrayscaleImagesAreRejected()
        {
            byte[] bad = Png(Rows(5, 4), 4, 8);
            // IEND fills the last 12 bytes and the second IDAT's CRC the four before them, so this
            // bit flip lands in the second IDAT's data and its CRC no longer matches.
            bad[bad.Length - 20] ^= 1;
            Assert.Contains("CRC", Assert.Throws<InvalidDataException>(() => new GrayscalePNG(bad, 8)).Message);
            // Colour type 2 is RGB at three bytes a pixel, hence 12-byte rows for width 4, and it
            // is refused as not supported.
            Assert.Throws<NotSupportedException>(() => new GrayscalePNG(Png(Rows(5, 12), 4, 8, 2), 8));
            // Dropping the first byte breaks the signature.
            Assert.Throws<InvalidDataException>(() => new GrayscalePNG(Png(Rows(5, 4), 4, 8).Skip(1).ToArray(), 8));
        }
    }
}
