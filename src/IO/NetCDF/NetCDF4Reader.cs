/*
 * Opens a NetCDF-4 file through PureHDF and builds an NcGroup tree of groups, dimensions,
 * variables and attributes. The constructor first walks every group recursively, collecting
 * dimension scales and indexing them by stored id. Only then does it build variables, whose
 * dimensions are resolved against that index, group dimension lists and DIMENSION_LIST references,
 * with invented phony dimensions as a last resort. No data is read at construction: each variable
 * reads its dataset on demand through ReadDataset. Skippable problems go into Warnings instead of
 * being thrown.
 */
using PureHDF;
using PureHDF.VOL.Native;
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;

// NetCDF-4 files are HDF5 files. Dimensions are dimension scales, variables are
// datasets, attributes are HDF5 attributes.

namespace GURU.Core.IO.NetCDF
{
    internal sealed class NetCDF4Reader : NetCDFFile
    {
        private readonly Stream stream;
        private readonly bool leaveOpen;
        /// <summary>
        /// Shared across all groups and keyed by _Netcdf4Dimid; filled only during the dimension
        /// pass, so a later dimension with the same id replaces an earlier one.
        /// </summary>
        private readonly Dictionary<int, NcDimension> dimById = new Dictionary<int, NcDimension>();
        private readonly NativeFile h5;
        /// <summary>
        /// Counts phony dimensions across the whole file, so their names stay unique even in
        /// different groups.
        /// </summary>
        private int phonyCount;

        // Pure dimensions were serialized as datasets carrying this NAME string; they are not variables.
        const string PureDimMarker = "This is a netCDF dimension but not a netCDF variable";
        /// <summary>
        /// Stripped from dataset names in BuildVariables, so the variable takes the name after this
        /// prefix.
        /// </summary>
        const string NonCoordPrefix = "_nc4_non_coord_";
        /// <summary>
        /// Attributes used to rebuild structure; ReadAttributes leaves them out of the attribute
        /// sets it fills.
        /// </summary>
        static readonly HashSet<string> Hidden = new HashSet<string>(StringComparer.Ordinal)
        {
            "_Netcdf4Dimid", "_Netcdf4Coordinates", "DIMENSION_LIST", "REFERENCE_LIST",
            "CLASS", "NAME", "_NCProperties", "_nc3_strict", "_IsNetcdf4", "_SuperblockVersion", "_Format"
        };

        /// <summary>
        /// Runs once per process before any reader is created, so
        /// MaskTolerantDeflateFilter.Register has been called before any dataset in any file is
        /// read.
        /// </summary>
        static NetCDF4Reader()
        {
            MaskTolerantDeflateFilter.Register();
        }

        internal NetCDF4Reader(Stream s, bool leaveOpen)
        {
            stream = s; this.leaveOpen = leaveOpen; Format = NcFormat.NetCDF4;
            // Rewinds so the file is parsed from its start whatever the caller's stream position
            // was.
            s.Position = 0;
            h5 = H5File.Open(s, true, null);
            Root = new NcGroup { Name = "/" };
            var groups = new List<KeyValuePair<NcGroup, IH5Group>>();
            // Every group's dimensions must exist before any variable is built, since coordinate
            // ids in one group may name dimensions declared in another.
            CollectDimensions(h5, Root, groups);
            foreach (var kv in groups) BuildVariables(kv.Value, kv.Key);
        }

        public override void Dispose()
        {
            // The HDF5 file is always disposed; the underlying stream is disposed only when
            // leaveOpen was false.
            h5.Dispose();
            if (!leaveOpen) stream.Dispose();
        }

        void CollectDimensions(IH5Group hg, NcGroup g, List<KeyValuePair<NcGroup, IH5Group>> all)
        {
            // Added before recursing, so the list ends up in pre-order with each parent ahead of
            // its subgroups.
            all.Add(new KeyValuePair<NcGroup, IH5Group>(g, hg));
            ReadAttributes(hg, g.Attributes);

            var scales = new List<NcDimension>();
            foreach (var child in hg.Children())
            {
                if (!(child is IH5Dataset ds) || !IsDimensionScale(ds)) continue;
                var dim = new NcDimension { Name = child.Name, Group = g };
                var dims = ds.Space.Dimensions; var max = ds.Space.MaxDimensions;
                // Only the first axis of a scale sets the length, from its current extent; a scale
                // with no axes gets length 0.
                dim.Length = dims.Length > 0 ? (long)dims[0] : 0;
                // A maximum of ulong.MaxValue on the first axis is the HDF5 marker for an
                // unlimited extent.
                dim.IsUnlimited = max != null && max.Length > 0 && max[0] == ulong.MaxValue;
                if (ds.AttributeExists("_Netcdf4Dimid"))
                    if (ReadAttributeValue(ds.Attribute("_Netcdf4Dimid")) is Array id && id.Length > 0) dim.Id = Convert.ToInt32(id.GetValue(0));
                // A dimension without a readable id keeps its initial Id; a negative Id is treated
                // as absent and is not indexed.
                if (dim.Id >= 0) dimById[dim.Id] = dim;
                scales.Add(dim);
            }
            // Example: scales with ids 2 and 0 plus one without an id are ordered 0, 2, then the
            // unnumbered one; several unnumbered ones sort by ordinal name.
            g.Dimensions.AddRange(scales.OrderBy(d => d.Id < 0 ? int.MaxValue : d.Id).ThenBy(d => d.Name, StringComparer.Ordinal));

            foreach (IH5Group sub in hg.Children().OfType<IH5Group>())
            {
                var sg = new NcGroup { Name = sub.Name, Parent = g }; g.Groups.Add(sg);
                CollectDimensions(sub, sg, all);
            }
        }

        static bool IsDimensionScale(IH5Dataset ds)
        {
            if (!ds.AttributeExists("CLASS")) return false;
            var v = ReadAttributeValue(ds.Attribute("CLASS"));
            // Exact match only; any other CLASS value, or a non-string value, means the dataset is
            // not a scale.
            return v is string s && s == "DIMENSION_SCALE";
        }

        static bool IsPureDimension(IH5Dataset ds)
        {
            if (!ds.AttributeExists("NAME")) return false;
            var v = ReadAttributeValue(ds.Attribute("NAME")) as string;
            // A prefix match, so a NAME that continues past the marker text still counts.
            return v != null && v.StartsWith(PureDimMarker, StringComparison.Ordinal);
        }

        void BuildVariables(IH5Group hg, NcGroup g)
        {
            foreach (var child in hg.Children())
            {
                if (!(child is IH5Dataset ds)) continue;
                bool isScale = IsDimensionScale(ds);
                // A pure dimension was already collected as a dimension; a scale that also carries
                // data is kept as a coordinate variable.
                if (isScale && IsPureDimension(ds)) continue;
                var v = new V4Variable { Dataset = ds, File = this, Group = g };
                v.Name = child.Name.StartsWith(NonCoordPrefix, StringComparison.Ordinal) ? child.Name.Substring(NonCoordPrefix.Length) : child.Name;
                v.Type = MapType(ds.Type);
                // A skipped dataset is not added to the group, and the warning names its HDF5 type
                // class.
                if (v.Type == NcType.Unknown) { Warnings.Add(v.FullName + ": unsupported HDF5 type " + ds.Type.Class + " (skipped)"); continue; }
                ReadAttributes(ds, v.Attributes);
                // Only a scale passes its own name, which enables the self-dimension fallback in
                // ResolveDimensions.
                v.Dimensions = ResolveDimensions(ds, g, isScale ? child.Name : null, v.FullName);
                g.Variables.Add(v);
            }
        }

        NcDimension[] ResolveDimensions(IH5Dataset ds, NcGroup g, string selfScaleName, string varName)
        {
            // A scalar dataset has no axes and gets an empty dimension array.
            var ext = ds.Space.Type == H5DataspaceType.Scalar ? new ulong[0] : ds.Space.Dimensions;
            int n = ext.Length;
            var dims = new NcDimension[n];
            if (n == 0) return dims;

            // 1. Own ids; exact shape match only.
            if (ds.AttributeExists("_Netcdf4Coordinates"))
            {
                var arr = ReadAttributeValue(ds.Attribute("_Netcdf4Coordinates")) as Array;
                if (arr != null && arr.Length == n)
                {
                    bool done = true;
                    for (int i = 0; done && i < n; i++)
                    {
                        // Every id must be indexed and its dimension must fit the axis length; one
                        // failure abandons this step, and entries already written are overwritten
                        // by a later step.
                        NcDimension d; done = dimById.TryGetValue(Convert.ToInt32(arr.GetValue(i)), out d) && Matches(d, ext[i]);
                        if (done) dims[i] = d;
                    }
                    if (done) return dims;
                }
            }

            // 2. A 1-D dataset may be its own dimension with unset coordinate ids (malformed files in the wild).
            if (selfScaleName != null && n == 1)
            {
                // Looks up the dataset's raw name, before NonCoordPrefix stripping, and does no
                // length check, unlike steps 1 and 3.
                var d = g.FindDimension(selfScaleName);
                if (d != null) { dims[0] = d; return dims; }
            }

            // 3. DIMENSION_LIST, with a shape check.
            if (ds.AttributeExists("DIMENSION_LIST"))
            {
                try
                {
                    // Each axis holds a list of object references; only the first reference per
                    // axis is used.
                    var refs = ds.Attribute("DIMENSION_LIST").Read<NativeObjectReference1[][]>();
                    if (refs.Length == n)
                    {
                        bool done = true;
                        for (int i = 0; done && i < n; i++)
                        {
                            done = refs[i].Length > 0;
                            if (!done) break;
                            // The reference is resolved from the file root, and the target is then
                            // matched by name through this group's FindDimension, not by object
                            // identity.
                            var target = ((NativeGroup)h5).Get(refs[i][0]);
                            var d = g.FindDimension(target.Name);
                            done = d != null && Matches(d, ext[i]);
                            if (done) dims[i] = d;
                        }
                        if (done) return dims;
                    }
                }
                catch (Exception e) { Warnings.Add(varName + ": DIMENSION_LIST unreadable (" + e.Message + ")"); }
            }

            // 4. No coordinate information at all.
            for (int i = 0; i < n; i++)
            {
                // Example: a 3 by 4 dataset with no usable coordinate information and the counter
                // at 0 gets phony_dim_0 of length 3 and phony_dim_1 of length 4; both are added to
                // this group but not to the id index.
                var d = new NcDimension { Name = "phony_dim_" + phonyCount++, Length = (long)ext[i], Group = g };
                g.Dimensions.Add(d);
                dims[i] = d;
            }
            return dims;
        }

        /// <summary>
        /// Fixed dimensions must equal the axis length. An unlimited one accepts any length and
        /// grows to the largest seen: length 5 becomes 8 after an 8-long axis and stays 8 after a
        /// 3-long one. Dimensions are shared, so this changes the length for every variable using
        /// them.
        /// </summary>
        static bool Matches(NcDimension d, ulong len)
        {
            if (!d.IsUnlimited) return d.Length == (long)len;
            if ((long)len > d.Length) d.Length = (long)len;
            return true;
        }

        /// <summary>
        /// Fixed-point types map by byte size and sign, and floats by size 4 or 8. Fixed strings of
        /// size 1 give Char, other fixed strings give String, and any other size or class, such as
        /// a 3-byte integer, gives Unknown.
        /// </summary>
        static NcType MapType(IH5DataType t)
        {
            switch (t.Class)
            {
                case H5DataTypeClass.FixedPoint:
                    bool s = t.FixedPoint.IsSigned;
                    switch (t.Size)
                    {
                        case 1: return s ? NcType.Byte : NcType.UByte;
                        case 2: return s ? NcType.Short : NcType.UShort;
                        case 4: return s ? NcType.Int : NcType.UInt;
                        case 8: return s ? NcType.Int64 : NcType.UInt64;
                    }
                    break;
                case H5DataTypeClass.FloatingPoint:
                    if (t.Size == 4) return NcType.Float;
                    if (t.Size == 8) return NcType.Double;
                    break;
                case H5DataTypeClass.String:
                    return t.Size == 1 ? NcType.Char : NcType.String;
                case H5DataTypeClass.VariableLength:
                    return NcType.String; // vlen utf8 strings
            }
            return NcType.Unknown;
        }

        void ReadAttributes(IH5Object obj, NcAttributeSet into)
        {
            foreach (var a in obj.Attributes())
            {
                if (Hidden.Contains(a.Name)) continue;
                try
                {
                    var v = ReadAttributeValue(a);
                    // A null value means an unsupported type; exceptions also become warnings, so
                    // one bad attribute never stops the file from opening.
                    if (v == null) { Warnings.Add("attribute " + a.Name + ": unsupported type " + a.Type.Class); continue; }
                    // Unlike MapType, any fixed-length string attribute becomes Char whatever its
                    // size, and a variable-length one becomes String.
                    var nt = a.Type.Class == H5DataTypeClass.String
                        ? NcType.Char
                        : a.Type.Class == H5DataTypeClass.VariableLength ? NcType.String : MapType(a.Type);
                    into.Add(new NcAttribute { Name = a.Name, Type = nt, Value = v });
                }
                catch (Exception e) { Warnings.Add("attribute " + a.Name + ": " + e.Message); }
            }
        }

        /// <summary>
        /// Returns a string, a string array or a typed numeric array, or null when the type is not
        /// handled.
        /// </summary>
        static object ReadAttributeValue(IH5Attribute a)
        {
            var t = a.Type;
            // A null dataspace holds no value, so an empty value of the matching kind is returned
            // without reading.
            if (a.Space.Type == H5DataspaceType.Null)
            {
                // Empty attributes.
                switch (t.Class)
                {
                    case H5DataTypeClass.String: return "";
                    case H5DataTypeClass.VariableLength: return new string[0];
                    case H5DataTypeClass.FixedPoint:
                    case H5DataTypeClass.FloatingPoint:
                        var nt = MapType(t);
                        return nt == NcType.Unknown ? null : Array.CreateInstance(ElementType(nt), 0);
                }
                return null;
            }
            switch (t.Class)
            {
                // Fixed strings come back from PureHDFText in pieces that are joined into one
                // string.
                case H5DataTypeClass.String: return string.Concat(PureHDFText.ReadFixedStrings(a));
                case H5DataTypeClass.VariableLength:
                    var strs = a.Read<string[]>();
                    // A single variable-length string is returned as a string, several as a string
                    // array.
                    return strs.Length == 1 ? (object)strs[0] : strs;
                case H5DataTypeClass.FixedPoint:
                {
                    bool s = t.FixedPoint.IsSigned;
                    // Big-endian integers go through PureHDFText; if it returns null, the ordinary
                    // typed read below is tried instead.
                    if (PureHDFText.IsBigEndian(t) && (t.Size == 1 || t.Size == 2 || t.Size == 4 || t.Size == 8))
                    {
                        Type et = t.Size == 1 ? (s ? typeof(sbyte) : typeof(byte))
                            : t.Size == 2 ? (s ? typeof(short) : typeof(ushort))
                            : t.Size == 4 ? (s ? typeof(int) : typeof(uint))
                            : (s ? typeof(long) : typeof(ulong));
                        var arr = PureHDFText.ReadBigEndianAttribute(a, et);
                        if (arr != null) return arr;
                    }
                    switch (t.Size)
                    {
                        case 1: return s ? (object)a.Read<sbyte[]>() : a.Read<byte[]>();
                        case 2: return s ? (object)a.Read<short[]>() : a.Read<ushort[]>();
                        case 4: return s ? (object)a.Read<int[]>() : a.Read<uint[]>();
                        case 8: return s ? (object)a.Read<long[]>() : a.Read<ulong[]>();
                    }
                    return null;
                }
                case H5DataTypeClass.FloatingPoint:
                    // Big-endian floats take the same route as integers; any size other than 4 is
                    // read as double.
                    if (PureHDFText.IsBigEndian(t)) { var arr = PureHDFText.ReadBigEndianAttribute(a, t.Size == 4 ? typeof(float) : typeof(double)); if (arr != null) return arr; }
                    return t.Size == 4 ? (object)a.Read<float[]>() : a.Read<double[]>();
            }
            return null;
        }

        Array ReadDataset(V4Variable v)
        {
            // An empty variable returns at once without touching the dataset.
            if (v.ElementCount == 0) return Array.CreateInstance(ElementType(v.Type), 0);
            var stored = v.Dataset.Space.Type == H5DataspaceType.Scalar ? new ulong[0] : v.Dataset.Space.Dimensions;
            long storedCount = stored.Aggregate(1L, (a, d) => a * (long)d);
            Array arr = storedCount == 0 ? Array.CreateInstance(ElementType(v.Type), 0) : ReadDatasetRaw(v);
            // Only element counts are compared, so stored data with the same count but different
            // axis lengths is returned as read.
            if (storedCount == v.ElementCount) return arr;

            // Stored shape doesn't match the dimensions (typical: an uninitialized
            // unlimited dimension).
            var result = Array.CreateInstance(ElementType(v.Type), new long[] { v.ElementCount });
            // When no fill value is found, the result keeps the array's default elements.
            object fill = FillValueFor(v);
            if (fill != null) for (long i = 0; i < result.LongLength; i++) result.SetValue(fill, i);
            // Stored data is kept only when every axis but the first matches the variable's shape;
            // the stored records are then copied to the start and the rest stay fill. Example:
            // shape [10, 4] stored as [3, 4] keeps 12 values and fills 28, while [3, 5] gives all
            // fill and a warning.
            bool recordPrefixMatch = stored.Length != 0 && v.IsRecordVariable &&
                stored.Skip(1).Select(x => (long)x).SequenceEqual(v.Shape.Skip(1));
            if (recordPrefixMatch)
                Array.Copy(arr, result, Math.Min(arr.LongLength, result.LongLength));
            else
                Warnings.Add(v.FullName + ": stored shape [" + string.Join(",", stored) + "] does not match dimensions; returning fill values.");
            return result;
        }

        static object FillValueFor(V4Variable v)
        {
            var et = ElementType(v.Type);
            var a = v.Attributes["_FillValue"]?.Value as Array;
            // The first _FillValue element is used only when the attribute's element type equals
            // the variable's CLR type, so a mistyped attribute falls through to the defaults.
            if (a != null && a.Length > 0 && a.GetType().GetElementType() == et) return a.GetValue(0);
            if (v.Type == NcType.String) return "";
            if (v.Type == NcType.Char) return (byte)0;
            double d = NcTypes.DefaultFill(v.Type);
            // A NaN from DefaultFill means no default is known, and null leaves the result's
            // default elements.
            if (double.IsNaN(d)) return null;
            // A double cannot hold 64-bit values of this size exactly, so these fills are given as
            // literals instead of being converted from d.
            if (v.Type == NcType.UInt64) return 18446744073709551614UL; // NC_FILL_UINT64
            if (v.Type == NcType.Int64) return -9223372036854775806L;   // NC_FILL_INT64
            return Convert.ChangeType(d, et, System.Globalization.CultureInfo.InvariantCulture);
        }

        Array ReadDatasetRaw(V4Variable v)
        {
            var ds = v.Dataset;

            // Big-endian multi-byte numbers are read as raw bytes and converted.
            if (v.Type != NcType.String && v.Type != NcType.Char && v.Type != NcType.Byte && v.Type != NcType.UByte &&
                PureHDFText.IsBigEndian(ds.Type))
                return PureHDFText.FromBigEndian(Read<byte[]>(ds), ElementType(v.Type));

            switch (v.Type)
            {
                case NcType.Byte:   return Read<sbyte[]>(ds);
                case NcType.UByte:  return Read<byte[]>(ds);
                case NcType.Char:   return Read<byte[]>(ds);
                case NcType.Short:  return Read<short[]>(ds);
                case NcType.UShort: return Read<ushort[]>(ds);
                case NcType.Int:    return Read<int[]>(ds);
                case NcType.UInt:   return Read<uint[]>(ds);
                case NcType.Int64:  return Read<long[]>(ds);
                case NcType.UInt64: return Read<ulong[]>(ds);
                case NcType.Float:  return Read<float[]>(ds);
                case NcType.Double: return Read<double[]>(ds);
                case NcType.String:
                    if (ds.Type.Class == H5DataTypeClass.String)
                        return PureHDFText.ReadFixedStrings(ds);
                    // Null entries become empty strings, and trailing NUL characters are removed.
                    return ds.Read<string[]>().Select(x => (x ?? "").TrimEnd('\0')).ToArray(); // vlen
                default:
                    throw new NotSupportedException(v.FullName + ": " + v.Type);
            }
        }

        static T Read<T>(IH5Dataset ds)
        {
            // Tell the deflate filter whether the pipeline also shuffles.
            bool saveShuffle = MaskTolerantDeflateFilter.PipelineHasShuffle;
            MaskTolerantDeflateFilter.PipelineHasShuffle = PureHDFText.HasShuffle(ds);
            try
            {
                // Only native datasets get the bounded chunk cache; other implementations use
                // their default read.
                return ds is NativeDataset natDs
                    ? natDs.Read<T>(AccessFor(ds), fileSelection: null, memorySelection: null)
                    : ds.Read<T>();
            }
            finally
            {
                MaskTolerantDeflateFilter.PipelineHasShuffle = saveShuffle;
            }
        }

        // Bound peak memory while decompressing a chunked dataset. The byte budget
        // and the slot count are derived from the dataset's own chunk size and
        // chunk count, clamped to sane limits.
        static H5DatasetAccess AccessFor(IH5Dataset ds)
        {
            // Any failure while inspecting the layout falls back to the default access instead of
            // failing the read.
            try
            {
                // Non-chunked layouts, or chunk and dimension ranks that disagree, also get the
                // default access.
                if (ds.Layout.Class != H5DataLayoutClass.Chunked) return default(H5DatasetAccess);
                var chunks = ds.Layout.Chunks;
                var dims = ds.Space.Dimensions;
                if (chunks == null || dims == null || chunks.Length == 0 || chunks.Length != dims.Length)
                    return default(H5DatasetAccess);
                ulong chunkElems = 1;
                foreach (var c in chunks) chunkElems *= Math.Max(1ul, c);
                ulong elementSize = (ulong)ds.Type.Size;
                ulong chunkBytes = elementSize * chunkElems;
                ulong totalChunks = 1;
                // Ceiling division counts chunks along every axis except the first, so the budget
                // covers one layer of chunks plus one. Example: dims [100, 1000, 2000], chunks [1,
                // 100, 200], 4-byte floats: chunkBytes 80000, totalChunks 100, budget 8080000
                // bytes, 521 slots.
                for (int i = 1; i < dims.Length; i++) // skip dim 0
                    totalChunks *= (dims[i] + chunks[i] - 1) / Math.Max(1ul, chunks[i]);
                const ulong maxBytes = 1ul << 30; // 1 GB hard cap
                const ulong maxSlots = 1u << 20;  // ~1M slots (each slot is small)
                // The budget is held between 1 MiB and 1 GiB, and the slot count between 521 and
                // 2^20.
                ulong budget = Math.Min(maxBytes, Math.Max(1ul << 20, chunkBytes * (totalChunks + 1)));
                ulong slots = Math.Min(maxSlots, Math.Max(521ul, totalChunks + 1));
                return new H5DatasetAccess(null, null,
                    new SimpleReadingChunkCache((int)slots, budget));
            }
            catch { return default(H5DatasetAccess); }
        }

        static Type ElementType(NcType t)
        {
            switch (t)
            {
                case NcType.Byte: return typeof(sbyte);
                case NcType.Char: case NcType.UByte: return typeof(byte);
                case NcType.Short: return typeof(short);
                case NcType.UShort: return typeof(ushort);
                case NcType.Int: return typeof(int);
                case NcType.UInt: return typeof(uint);
                case NcType.Int64: return typeof(long);
                case NcType.UInt64: return typeof(ulong);
                case NcType.Float: return typeof(float);
                case NcType.Double: return typeof(double);
                // String and Unknown both map to string, so empty and fill arrays for string
                // variables are string arrays.
                default: return typeof(string);
            }
        }

        /// <summary>
        /// Keeps the dataset and its owning reader so that ReadRaw can read the data on demand
        /// through ReadDataset.
        /// </summary>
        private sealed class V4Variable : NcVariable
        {
            internal IH5Dataset Dataset;
            internal NetCDF4Reader File;
            public override Array ReadRaw() { return File.ReadDataset(this); }
        }
    }
}
