using System;
using System.Threading;
using System.Collections.Generic;

using PureHDF;                 // H5File, IH5Dataset (1.0.0)
using PureHDF.Filters;         // H5Filter.Register, IH5Filter (1.0.0)

namespace GURU.Core.IO
    {
    /// <summary>
    /// Registered under deflate id 1. It delegates to DeflateFilter except for full-size chunks
    /// that arrive without a zlib header.
    /// </summary>
    public sealed class MaskTolerantDeflateFilter : IH5Filter
        {
        public ushort FilterId => DeflateFilter.Id;
        public string Name => "deflate";

        private static readonly DeflateFilter Inner = new DeflateFilter();

        /*  Set per thread when the dataset being read has shuffle in its filter pipeline.
         *  A chunk that was stored without deflate cannot be passed through safely in a
         *  shuffle+deflate pipeline, so such chunks are rejected instead.
         */
        [ThreadStatic] internal static bool PipelineHasShuffle;
        private static int registered;

        public static void Register()
            {
            // Interlocked.Exchange lets only the first caller, across all threads, register the
            // filter.
            if (Interlocked.Exchange(ref registered, 1) == 0)
                {
                H5Filter.Register(new MaskTolerantDeflateFilter());
                }
            }

        public Memory<byte> Filter(FilterInfo info)
            {
            if (info.Flags.HasFlag(H5FilterFlags.Decompress) && !IsZlib(info.Buffer.Span))
                {
                // Only a buffer exactly the chunk size is taken as stored uncompressed. Any other
                // non-zlib buffer still goes to the inner filter.
                if (info.Buffer.Length == info.ChunkSize)
                    {
                    if (PipelineHasShuffle)
                        {
                        throw new NotSupportedException("HDF5 chunk stored without deflate in a " +
                            "shuffle+deflate pipeline; PureHDF 1.0.x cannot read it correctly " +
                            "(filter-mask bug).");
                        }
                    // ToArray copies, so the result does not alias the incoming buffer.
                    return info.Buffer.ToArray();   // genuinely not deflated, pass through
                    }
                }
            return Inner.Filter(info);
            }

        public uint[] GetParameters(uint[] chunkDimensions, uint typeSize,
            Dictionary<string, object> options)
            {
            return Inner.GetParameters(chunkDimensions, typeSize, options);
            }

        /// <summary>
        /// zlib header check: the low nibble of the first byte is 8 (deflate), the high nibble is
        /// at most 7, and the first two bytes read as one 16-bit number are divisible by 31. For
        /// example, 78 9C gives 0x789C = 30876 = 31 * 996.
        /// </summary>
        private static bool IsZlib(ReadOnlySpan<byte> b)
            => b.Length >= 2 && (b[0] & 0x0F) == 8 && (b[0] >> 4) <= 7 &&
               ((b[0] << 8 | b[1]) % 31) == 0;
        }
    }
