/*
 * Reads HDF5 attributes and datasets through PureHDF, reaching its non-public members by
 * reflection where the public API does not expose raw bytes, byte order or the filter pipeline.
 * Fixed-length strings are read into runtime-built blittable structs exactly one string wide,
 * copied out as raw bytes, then split and decoded per element, with PureHDF's own string reading
 * as the fallback. Big-endian numeric attributes are taken as raw message bytes and byte-swapped
 * per element. Reflection handles live in static fields and are looked up again when the object's
 * runtime type differs from the cached handle's declaring type. HasShuffle, IsBigEndian and the
 * raw attribute read return false or null on any failure instead of throwing.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;

using PureHDF;
using PureHDF.Filters;
using PureHDF.Selections;

namespace GURU.Core.IO
    {
    /// <summary>
    /// Helpers for reading fixed-length strings, raw bytes and big-endian values
    /// from HDF5 attributes and datasets opened with PureHDF.
    /// </summary>
    public static class PureHDFText
        {
        private const BindingFlags AnyInstance = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public;

        /// <summary>
        /// Keyed by byte width, so each width's struct type is built once and reused by later
        /// reads.
        /// </summary>
        private static readonly ConcurrentDictionary<int, Type> SizedTypes = new ConcurrentDictionary<int, Type>();
        /// <summary>
        /// Invalid byte sequences throw instead of becoming replacement characters; Decode relies
        /// on that exception to switch to Latin-1.
        /// </summary>
        private static readonly UTF8Encoding StrictUtf8 = new UTF8Encoding(false, true);
        private static readonly Encoding Latin1 = Encoding.GetEncoding("iso-8859-1");

        /// <summary>
        /// The generic Read overload that takes one parameter, called with a runtime-built array
        /// type so PureHDF fills structs of the exact string width.
        /// </summary>
        private static readonly MethodInfo AttributeRead = typeof(IH5Attribute).GetMethods()
            .First(m => m.Name == "Read" && m.IsGenericMethodDefinition && m.GetParameters().Length == 1);
        private static readonly MethodInfo DatasetRead = typeof(IH5Dataset).GetMethods()
            .First(m => m.Name == "Read" && m.IsGenericMethodDefinition && m.GetParameters().Length == 3);

        // reflection handles, cached for the last type they were looked up on
        private static PropertyInfo pipelineProp;
        private static PropertyInfo descriptionsProp;
        private static PropertyInfo identifierProp;
        private static PropertyInfo messageProp;
        private static PropertyInfo inputDataProp;
        private static MethodInfo memoryToArray;
        private static FieldInfo dataTypeField;

        // a blittable struct of exactly 2^pow bytes
        private static Type Block(int pow)
            {
            // Block1 is one byte, and each pass pairs the type with itself to double the width:
            // pow 3 gives eight bytes with no padding, since both structs use Pack 1.
            Type blockType = typeof(Block1);
            for (int i = 0; i < pow; i++)
                {
                blockType = typeof(Pair<,>).MakeGenericType(blockType, blockType);
                }
            return blockType;
            }

        // a blittable struct of exactly n bytes, built from power-of-two blocks
        private static Type OfSize(int n)
            {
            return SizedTypes.GetOrAdd(n, size =>
                {
                Type sized = null;
                // Builds the width from its binary digits: for 5 (binary 101), bit 0 gives a
                // one-byte block and bit 2 pairs it with a four-byte block. A size of 0 would
                // return null; the callers here only pass positive sizes.
                for (int bit = 0; (1 << bit) <= size; bit++)
                    {
                    if ((size & (1 << bit)) != 0)
                        {
                        sized = sized == null ? Block(bit) : typeof(Pair<,>).MakeGenericType(sized, Block(bit));
                        }
                    }
                return sized;
                });
            }

        private static byte[] ToBytes(Array structs, int elementSize)
            {
            byte[] bytes = new byte[structs.Length * elementSize];
            if (bytes.Length == 0) { return bytes; }

            // Pinned so the collector cannot move the array while Marshal.Copy reads it, and freed
            // in finally even if the copy throws; elementSize must equal the real struct width,
            // which OfSize provides.
            GCHandle handle = GCHandle.Alloc(structs, GCHandleType.Pinned);
            try
                {
                Marshal.Copy(handle.AddrOfPinnedObject(), bytes, 0, bytes.Length);
                }
            finally
                {
                handle.Free();
                }
            return bytes;
            }

        /// <summary>Decodes a null-terminated, space-padded string: UTF-8 when valid, Latin-1 otherwise.</summary>
        public static string Decode(byte[] b, int offset, int count)
            {
            int end = offset;
            // Stops at the first NUL inside the field, or at count if there is none: "AB" followed
            // by two NULs in a 4-byte field decodes only 2 bytes.
            while (end < offset + count && b[end] != 0) { end++; }

            string text;
            try
                {
                text = StrictUtf8.GetString(b, offset, end - offset);
                }
            catch (DecoderFallbackException)
                {
                // Reached only for invalid UTF-8; Latin-1 maps every byte to one character, so
                // this cannot fail.
                text = Latin1.GetString(b, offset, end - offset);
                }
            // Only trailing spaces are removed; tabs and leading spaces remain.
            return text.TrimEnd(' ');
            }

        private static string[] Split(byte[] bytes, int size)
            {
            // Bytes that do not fill a whole field are dropped: 10 bytes with size 4 give 2
            // strings, and a size of 0 gives an empty array instead of a division by zero.
            string[] strings = new string[size == 0 ? 0 : bytes.Length / size];
            for (int i = 0; i < strings.Length; i++)
                {
                strings[i] = Decode(bytes, i * size, size);
                }
            return strings;
            }

        /// <summary>True if the dataset's filter pipeline contains the shuffle filter (id 2).</summary>
        public static bool HasShuffle(IH5Dataset d)
            {
            try
                {
                // The cached handle is looked up again whenever the object's type differs from the
                // handle's DeclaringType. Each handle is read into a local once, so another thread
                // that swaps the cache cannot change it between the check and the use.
                PropertyInfo pipelineInfo = pipelineProp;
                if (pipelineInfo == null || pipelineInfo.DeclaringType != d.GetType())
                    {
                    pipelineProp = pipelineInfo = d.GetType().GetProperty("InternalFilterPipeline", AnyInstance);
                    }
                object pipeline = pipelineInfo == null ? null : pipelineInfo.GetValue(d);
                if (pipeline == null) { return false; }

                PropertyInfo descriptionsInfo = descriptionsProp;
                if (descriptionsInfo == null || descriptionsInfo.DeclaringType != pipeline.GetType())
                    {
                    descriptionsProp = descriptionsInfo = pipeline.GetType().GetProperty("FilterDescriptions", AnyInstance);
                    }
                Array descriptions = descriptionsInfo == null ? null : descriptionsInfo.GetValue(pipeline) as Array;
                if (descriptions == null) { return false; }

                foreach (object description in descriptions)
                    {
                    PropertyInfo identifierInfo = identifierProp;
                    if (identifierInfo == null || identifierInfo.DeclaringType != description.GetType())
                        {
                        identifierProp = identifierInfo = description.GetType().GetProperty("Identifier", AnyInstance);
                        }
                    // Convert.ToInt32 accepts whichever integer type Identifier has, so the
                    // comparison with ShuffleFilter.Id does not depend on its width.
                    if (identifierInfo != null && Convert.ToInt32(identifierInfo.GetValue(description)) == ShuffleFilter.Id)
                        {
                        return true;
                        }
                    }
                return false;
                }
            catch
                {
                // A missing or changed internal member turns off shuffle detection instead of
                // failing the caller.
                return false;
                }
            }

        public static string[] ReadFixedStrings(IH5Attribute a)
            {
            int size = a.Type.Size;
            if (a.Type.Class == H5DataTypeClass.String && size > 0)
                {
                // A scalar holds one string; otherwise the count is the product of the dimensions,
                // so 2 by 3 gives 6, computed in long.
                long count = a.Space.Type == H5DataspaceType.Scalar ? 1L : a.Space.Dimensions.Aggregate(1L, (x, y) => x * (long)y);

                // Used only if it covers count*size bytes and then cut to exactly that, e.g. 32
                // bytes for three 8-byte strings keeps the first 24; a shorter buffer falls
                // through to the struct read.
                byte[] raw = TryInternalAttributeBytes(a);
                if (raw != null && raw.Length >= count * size)
                    {
                    return Split(raw.Length == count * size ? raw : raw.Take((int)(count * size)).ToArray(), size);
                    }

                try
                    {
                    // PureHDF fills structs exactly size bytes wide, which ToBytes copies out as
                    // raw text; the single argument passed to Read is null.
                    Array structs = (Array)AttributeRead.MakeGenericMethod(OfSize(size).MakeArrayType()).Invoke(a, new object[1]);
                    return Split(ToBytes(structs, size), size);
                    }
                catch
                    {
                    // fall back to PureHDF's own string reading below
                    }
                }
            // Reached for non-string types, zero sizes and failed struct reads; null entries
            // become empty strings and trailing NULs and spaces are stripped.
            return a.Read<string[]>().Select(x => (x ?? "").TrimEnd('\0', ' ')).ToArray();
            }

        /// <summary>True if the data type is stored big-endian, as read from PureHDF internals.</summary>
        public static bool IsBigEndian(IH5DataType t)
            {
            try
                {
                if (t == null) { return false; }

                if (dataTypeField == null || dataTypeField.DeclaringType != t.GetType())
                    {
                    dataTypeField = t.GetType().GetField("_dataType", AnyInstance);
                    }
                object dataType = dataTypeField == null ? null : dataTypeField.GetValue(t);
                // Follows _dataType, then BitField, then ByteOrder; a missing link anywhere leaves
                // null and the result is false.
                object bitField = dataType == null ? null : dataType.GetType().GetProperty("BitField", AnyInstance)?.GetValue(dataType);
                object byteOrder = bitField == null ? null : bitField.GetType().GetProperty("ByteOrder", AnyInstance)?.GetValue(bitField);
                // Compared by enum name, so no reference to PureHDF's internal enum type is
                // needed.
                return byteOrder != null && byteOrder.ToString() == "BigEndian";
                }
            catch
                {
                return false;
                }
            }

        public static byte[] RawAttributeBytes(IH5Attribute a)
            {
            return TryInternalAttributeBytes(a);
            }

        public static byte[] RawDatasetBytes(IH5Dataset d)
            {
            return d.Read<byte[]>();
            }

        /// <summary>Reinterprets big-endian bytes as an array of the given element type; trailing partial elements are dropped.</summary>
        public static Array FromBigEndian(byte[] raw, Type elementType)
            {
            int elementSize = Marshal.SizeOf(elementType);
            // A partial trailing element is dropped: 10 bytes read as float give 2 elements from
            // the first 8 bytes.
            int count = raw.Length / elementSize;
            byte[] bytes = new byte[count * elementSize];
            Buffer.BlockCopy(raw, 0, bytes, 0, bytes.Length);

            // Each element is reversed in place on a little-endian host, so int bytes 00 00 01 2C
            // become 2C 01 00 00 and read as 300; single-byte types need no swap.
            if (BitConverter.IsLittleEndian && elementSize > 1)
                {
                for (int offset = 0; offset < bytes.Length; offset += elementSize)
                    {
                    Array.Reverse(bytes, offset, elementSize);
                    }
                }

            Array result = Array.CreateInstance(elementType, count);
            // Buffer.BlockCopy accepts only arrays of primitive types, so elementType must be one.
            Buffer.BlockCopy(bytes, 0, result, 0, bytes.Length);
            return result;
            }

        public static Array ReadBigEndianAttribute(IH5Attribute a, Type elementType)
            {
            byte[] raw = RawAttributeBytes(a);
            if (raw == null) { return null; }

            // Element count times element size; a scalar int attribute whose raw message holds 8
            // bytes is cut to 4, while a shorter buffer passes through unchanged.
            long expected = (a.Space.Type == H5DataspaceType.Scalar ? 1L : a.Space.Dimensions.Aggregate(1L, (x, y) => x * (long)y))
                * Marshal.SizeOf(elementType);
            if (raw.Length > expected)
                {
                Array.Resize(ref raw, (int)expected);
                }
            return FromBigEndian(raw, elementType);
            }

        private static byte[] TryInternalAttributeBytes(IH5Attribute a)
            {
            try
                {
                // Follows Message, then InputData, then its parameterless ToArray; a missing
                // member at any step, or any exception, gives null.
                if (messageProp == null || messageProp.DeclaringType != a.GetType())
                    {
                    messageProp = a.GetType().GetProperty("Message", AnyInstance);
                    }
                object message = messageProp == null ? null : messageProp.GetValue(a);
                if (message == null) { return null; }

                if (inputDataProp == null || inputDataProp.DeclaringType != message.GetType())
                    {
                    inputDataProp = message.GetType().GetProperty("InputData", AnyInstance);
                    }
                object inputData = inputDataProp == null ? null : inputDataProp.GetValue(message);
                if (inputData == null) { return null; }

                if (memoryToArray == null || memoryToArray.DeclaringType != inputData.GetType())
                    {
                    memoryToArray = inputData.GetType().GetMethod("ToArray", Type.EmptyTypes);
                    }
                return memoryToArray == null ? null : memoryToArray.Invoke(inputData, null) as byte[];
                }
            catch
                {
                return null;
                }
            }

        public static string[] ReadFixedStrings(IH5Dataset d)
            {
            int size = d.Type.Size;
            if (d.Type.Class == H5DataTypeClass.String && size > 0)
                {
                try
                    {
                    // Same struct read as for attributes, through the three-parameter Read with
                    // all three arguments null; datasets have no raw-bytes path here.
                    Array structs = (Array)DatasetRead.MakeGenericMethod(OfSize(size).MakeArrayType()).Invoke(d, new object[3]);
                    return Split(ToBytes(structs, size), size);
                    }
                catch
                    {
                    // fall back to PureHDF's own string reading below
                    }
                }
            return d.Read<string[]>().Select(x => (x ?? "").TrimEnd('\0', ' ')).ToArray();
            }

        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        private struct Block1
            {
            public byte B;
            }

        /// <summary>
        /// Pack 1 keeps the pair's size equal to the sum of its two fields, so nested pairs add up
        /// to exact widths.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        private struct Pair<TA, TB> where TA : struct where TB : struct
            {
            public TA A;
            public TB B;
            }
        }
    }
