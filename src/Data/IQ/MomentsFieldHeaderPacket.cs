/*
 * Decodes the description of one moments field after the base constructor. Five fixed-width text
 * blocks for the names and units come first, then the encoding, byte width, scale and offset,
 * sampling ratio, threshold, sample count and Nyquist value, then 22 reserved words, all in stream
 * order.
 */
using System;

namespace GURU.Core.Data.IQ
{
    public class MomentsFieldHeaderPacket : IWRFPacket
    {
        private String name;
        private String long_name;
        private String standard_name;
        private String units;
        private String threshold_field_name;

        private Int32 encoding;
        private Int32 byte_width;
        private float scale;
        private float offset;
        private float sampling_ratio;
        private float threshold_value;
        private Int32 n_samples;
        private float nyquist_mps;
        private Int32[] unused;

        public MomentsFieldHeaderPacket(System.IO.BinaryReader br) : base(br)

        {
            // Each text block is read with ReadChars at a fixed inherited width and keeps its
            // padding characters; the threshold field name reuses the short-name width
            // IWRF_MAX_MOMENTS_FIELD_NAME.
            name = new String(br.ReadChars(IWRF_MAX_MOMENTS_FIELD_NAME));
            long_name = new String(br.ReadChars(IWRF_MAX_MOMENTS_FIELD_NAME_LONG));
            standard_name = new String(br.ReadChars(IWRF_MAX_MOMENTS_FIELD_NAME_STANDARD));
            units = new String(br.ReadChars(IWRF_MAX_MOMENTS_FIELD_UNITS));
            threshold_field_name = new String(br.ReadChars(IWRF_MAX_MOMENTS_FIELD_NAME));

            encoding = br.ReadInt32();
            byte_width = br.ReadInt32();
            scale = br.ReadSingle();
            offset = br.ReadSingle();
            sampling_ratio = br.ReadSingle();
            threshold_value = br.ReadSingle();
            n_samples = br.ReadInt32();
            nyquist_mps = br.ReadSingle();
            unused = new Int32[22];
            for (int i = 0; i < unused.Length; i++)
            {
                unused[i] = br.ReadInt32();
            }
        }
    }
}
