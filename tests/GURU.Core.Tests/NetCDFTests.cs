/*
 * Reads NetCDF fixtures in classic, 64-bit offset, CDF5, NetCDF-4 and plain HDF5 form through
 * NetCDFFile. It checks raw values, unpacked doubles, float rows, strings, groups and the
 * CDL-style Describe text. The three classic fixtures hold the same contents, so one set of
 * expectations runs over each and only Format differs. ReadRaw returns the stored typed array,
 * while the unpacking reads apply the variable's attributes. PureHDF opens the NetCDF-4 file
 * directly to check the shuffle helper, and every file is disposed by a using block.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using GURU.Core.IO;
using GURU.Core.IO.NetCDF;
using PureHDF;
using Xunit;

namespace GURU.Core.Tests
{
    public class NetCDFTests
    {
        static string Fixture(string name) { return Path.Combine(AppContext.BaseDirectory, "Data", "NetCDF", name); }

        [Fact]
        public void ClassicFormatsReadPackedUnsignedRecordAndText()
        {
            var formats = new[] { ("classic.nc", NcFormat.Classic), ("offset64.nc", NcFormat.Offset64), ("cdf5.nc", NcFormat.Data64) };
            foreach (var (name, format) in formats)
            {
                using (NetCDFFile f = NetCDFFile.Open(Fixture(name)))
                {
                    Assert.Equal(format, f.Format);
                    Assert.Empty(f.Warnings);
                    // Each dimension prints as name=length; the record dimension prints as
                    // UNLIMITED with its current record count, here 2.
                    Assert.Equal(new[] { "time=UNLIMITED(2)", "y=2", "x=3", "len=4" }, f.Dimensions.Select(d => d.ToString()));

                    NcVariable packed = f.RequireVariable("packed");
                    // ReadRaw keeps the stored shorts, and ReadDoubles converts them without
                    // applying packing.
                    Assert.Equal(new short[] { 0, 20, -1, 200, 4, 6 }, (short[])packed.ReadRaw());
                    Assert.Equal(new double[] { 0, 20, -1, 200, 4, 6 }, packed.ReadDoubles());
                    // Unpacking follows raw*0.5+10 here (0→10, 4→12, 6→13). The raw values -1 and
                    // 200 lie outside valid_range 0..100, as the Describe test shows, and become
                    // NaN.
                    Assert.Equal(new[] { 10, 20, double.NaN, double.NaN, 12, 13 }, packed.ReadUnpacked());
                    // Rows follow the first dimension y, and the argument -1f takes the place of
                    // the rejected values.
                    float[][] rows = packed.ReadFloatRows(-1f);
                    Assert.Equal(new[] { 10f, 20f, -1f }, rows[0]);
                    Assert.Equal(new[] { -1f, 12f, 13f }, rows[1]);

                    NcVariable ub = f.Variable("ub");
                    // ub is stored as signed bytes, and _Unsigned="true" makes both ReadDoubles
                    // and ReadUnpacked add 256 to negatives: -1→255 and -56→200.
                    Assert.Equal(new sbyte[] { 1, -1, -56 }, (sbyte[])ub.ReadRaw());
                    Assert.Equal(new double[] { 1, 255, 200 }, ub.ReadDoubles());
                    Assert.Equal(new double[] { 1, 255, 200 }, ub.ReadUnpacked());

                    NcVariable temp = f.Variable("temp");
                    // temp lies along the unlimited time dimension, so its shape uses the record
                    // count 2.
                    Assert.True(temp.IsRecordVariable);
                    Assert.Equal(new long[] { 2, 3 }, temp.Shape);
                    // With no fill argument, the second record's values come back as
                    // NegativeInfinity.
                    Assert.Equal(new[] { 1.5f, 2f, 3f, float.NegativeInfinity, float.NegativeInfinity, float.NegativeInfinity }, temp.ReadFloats());
                    Assert.Equal(new short[] { 7, 8 }, (short[])f.Variable("count").ReadRaw());

                    // A two-dimensional char variable reads as one string per row, with the
                    // trailing padding dropped.
                    Assert.Equal(new[] { "ab", "cde" }, f.Variable("names").ReadStrings());
                    Assert.Equal("hi", f.Variable("label").ReadString());
                    // GetText finds the global attribute title and also reads a char variable such
                    // as label.
                    Assert.Equal("demo", f.GetText("title"));
                    Assert.Equal("hi", f.GetText("label"));
                }
            }

            using (NetCDFFile f = NetCDFFile.Open(Fixture("cdf5types.nc")))
            {
                Assert.Equal(NcFormat.Data64, f.Format);
                // CDF5 adds unsigned and 64-bit types, which come back as ulong[] and long[].
                Assert.Equal(new ulong[] { 18446744073709551000UL, 1 }, (ulong[])f.Variable("big").ReadRaw());
                Assert.Equal(new long[] { -9000000000L, 3 }, (long[])f.Variable("neg").ReadRaw());
                // 4000000000 is beyond the signed 32-bit range, and the second value unpacks to
                // NaN.
                Assert.Equal(new[] { 4000000000.0, double.NaN }, f.Variable("ui").ReadUnpacked());
                Assert.Equal(new short[] { 1, 2, 3, 4, 5, 6 }, (short[])f.Variable("rec").ReadRaw());
            }
        }

        [Fact]
        public void NetCDF4ReadsGroupsStringsAndDeflateShuffle()
        {
            string path = Fixture("nc4.nc");
            using (NetCDFFile f = NetCDFFile.Open(path))
            {
                Assert.Equal(NcFormat.NetCDF4, f.Format);
                Assert.Empty(f.Warnings);
                Assert.Equal("four", f.GetText("title"));
                // Names are sorted ordinally so the check does not depend on listing order;
                // Variables holds only the root group's variables, which is why /outer/v is
                // absent.
                Assert.Equal(new[] { "code", "comp", "u", "words", "x" }, f.Variables.Select(v => v.Name).OrderBy(n => n, StringComparer.Ordinal));
                Assert.True(f.Variable("x").IsCoordinateVariable);
                Assert.Equal(new[] { 0, 1, 2, 3, 4, 5 }, (int[])f.Variable("x").ReadRaw());

                NcVariable comp = f.Variable("comp");
                // The variable's dimension is the same object as the file's first dimension, not a
                // copy.
                Assert.Same(f.Dimensions[0], comp.Dimensions[0]);
                // -1f fills the one value that reads as missing.
                Assert.Equal(new[] { 0.5f, -1f, 2.5f, 3.5f, 4.5f, 5.5f }, comp.ReadFloats(-1f));
                Assert.Equal(new[] { 2, 4, 6, double.NaN, 80000, 12 }, f.Variable("u").ReadUnpacked());
                // Variable-length strings keep an empty entry in its place.
                Assert.Equal(new[] { "alpha", "beta", "", "d", "e", "f" }, f.Variable("words").ReadStrings());
                Assert.Equal(NcType.Char, f.Variable("code").Type);
                Assert.Equal("abc", f.Variable("code").ReadString());

                // Descendants lists every group below the root by full name, without the root
                // itself.
                Assert.Equal(new[] { "/outer", "/outer/inner" }, f.Root.Descendants().Select(g => g.FullName));
                NcVariable v = f.Variable("/outer/v");
                Assert.Equal("/outer/v", v.FullName);
                Assert.Equal("m", v.Attributes.GetString("units"));
                Assert.Equal(new[] { 1.25, 2.5 }, v.ReadDoubles());
                // Lookup by path works with or without the leading slash.
                NcVariable w = f.Variable("outer/inner/w");
                Assert.Equal(NcType.Int64, w.Type);
                // w sits in /outer/inner but uses the dimension declared in /outer, resolved to
                // that same object.
                Assert.Same(f.Root.Group("outer").Dimensions.Single(), w.Dimensions[0]);
                Assert.Equal(new[] { -5L, 9000000000L }, (long[])w.ReadRaw());
            }

            using (var h5 = H5File.OpenRead(path))
            {
                // HasShuffle reports whether a dataset's filter pipeline includes shuffle: comp
                // has it and u does not.
                Assert.True(PureHDFText.HasShuffle(h5.Dataset("comp")));
                Assert.False(PureHDFText.HasShuffle(h5.Dataset("u")));
            }
        }

        [Fact]
        public void HDF5ReadsUndeflatedChunksBigEndianAndFixedStrings()
        {
            using (NetCDFFile f = NetCDFFile.Open(Fixture("hdf5.nc")))
            {
                // Chunked data without deflate, with or without shuffle, reads back in order.
                Assert.Equal(Enumerable.Range(1, 12), (int[])f.Variable("plain").ReadRaw());
                Assert.Equal(Enumerable.Range(1, 8), (int[])f.Variable("shuffled").ReadRaw());
                // The NotSupportedException may arrive wrapped in another exception, so the inner
                // exception is checked when present.
                Exception e = Assert.ThrowsAny<Exception>(() => f.Variable("unmasked").ReadRaw());
                Assert.IsType<NotSupportedException>(e.InnerException ?? e);

                NcVariable be = f.Variable("be");
                // Big-endian shorts come back as native values.
                Assert.Equal(new short[] { 1, -2, 300 }, (short[])be.ReadRaw());
                // Attribute values keep the variable's raw short type.
                Assert.Equal(new short[] { -5, 299 }, (short[])be.Attributes["valid_range"].Value);
                // 1→0.5 and -2→-1 match a scale of 0.5, while 300 exceeds valid_range -5..299 and
                // becomes NaN.
                Assert.Equal(new[] { 0.5, -1, double.NaN }, be.ReadUnpacked());
                // Fixed-length strings keep their non-ASCII character.
                Assert.Equal(new[] { "ab", "caf\u00e9" }, f.Variable("fixed").ReadStrings());
            }
        }

        [Fact]
        public void DescribeListsTheHeader()
        {
            string path = Fixture("classic.nc");
            using (NetCDFFile f = NetCDFFile.Open(path))
            {
                // Describe prints the path and format, then the dimensions, then the variables
                // with their attributes indented by tabs, then the global attributes.
                string d = f.Describe();
                Assert.StartsWith("netcdf " + path + " {  // Classic", d);
                Assert.Contains("\ttime=UNLIMITED(2)", d);
                Assert.Contains("\tshort packed(y, x) ;", d);
                Assert.Contains("\t\tpacked:valid_range = 0,100 ;", d);
                Assert.Contains("\t\tub:_Unsigned = \"true\" ;", d);
                Assert.Contains("// global attributes:", d);
                Assert.Contains("\t\t:title = \"demo\" ;", d);
            }
            // A stream has no path, so its name prints as <stream>.
            using (NetCDFFile f = NetCDFFile.Open(new MemoryStream(File.ReadAllBytes(Fixture("nc4.nc"))), false))
            {
                string d = f.Describe();
                Assert.StartsWith("netcdf <stream> {  // NetCDF4", d);
                // Nested groups add two spaces of indentation per level, and lines end with
                // Environment.NewLine.
                Assert.Contains("group: outer {\n  dimensions:\n  \tn=2\n  variables:\n  \tdouble v(n) ;\n  \t\tv:units = \"m\" ;\n  group: inner {".Replace("\n", Environment.NewLine), d);
                // The _NCProperties attribute is left out of the listing.
                Assert.DoesNotContain("_NCProperties", d);
            }
        }

        [Fact]
        public void RejectsOtherFilesAndWrongReads()
        {
            // A CDL text file has neither a NetCDF nor an HDF5 signature.
            Assert.Throws<InvalidDataException>(() => NetCDFFile.Open(Fixture("classic.cdl")));
            // CDF followed by version byte 3 is none of the classic versions 1, 2 or 5.
            Assert.Throws<InvalidDataException>(() => NetCDFFile.Open(new MemoryStream(Encoding.ASCII.GetBytes("CDF\u0003\0\0\0\0")), false));
            // 2048 zero bytes match no signature.
            Assert.Throws<InvalidDataException>(() => NetCDFFile.Open(new MemoryStream(new byte[2048]), false));
            using (NetCDFFile f = NetCDFFile.Open(Fixture("classic.nc")))
            {
                // Each of these throws InvalidOperationException instead of converting:
                // ReadFloatRows on ub, ReadDoubles and ReadUnpacked on text, and ReadString on
                // numbers.
                Assert.Throws<InvalidOperationException>(() => f.Variable("ub").ReadFloatRows());
                Assert.Throws<InvalidOperationException>(() => f.Variable("label").ReadDoubles());
                Assert.Throws<InvalidOperationException>(() => f.Variable("label").ReadUnpacked());
                Assert.Throws<InvalidOperationException>(() => f.Variable("ub").ReadString());
                // RequireVariable throws KeyNotFoundException for a name that does not exist.
                Assert.Throws<KeyNotFoundException>(() => f.RequireVariable("nothing"));
            }
        }
    }
}
