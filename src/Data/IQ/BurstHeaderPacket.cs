/*
 * Decodes a burst header and its samples. After the base constructor, the fixed header fields are
 * read in stream order. Then n_samples complex samples follow, each converted to floats according
 * to iq_encoding and wrapped in an IQSample. Every read starts where the previous one ended, so
 * the field order must match the stream exactly.
 */
using System;
using GURU.Core.Data.IQ.IWRF;

namespace GURU.Core.Data.IQ
{
    public class BurstHeaderPacket : IWRFPacket
    {
        private Int64 pulse_seq_num;
        private Int32 n_samples;
        private Int32 channel_id;
        private IQEncoding iq_encoding;
        private float scale;
        private float offset;
        public float power_dbm;
        private float phase_deg;
        public float freq_hz;
        public float sampling_freq_hz; 
        private float power_max_dbm; 
        private float power_p90_dbm; 
        public float pulse_width_sec;
        private Int32[] unused;

        public IQSample[] IQData;

        public BurstHeaderPacket(System.IO.BinaryReader br) : base(br)
        {
            pulse_seq_num = br.ReadInt64();
            n_samples = br.ReadInt32();
            channel_id = br.ReadInt32();
            // The raw integer is cast without a range check; a value that matches no handled case
            // is caught only when the first sample is decoded, so a burst with zero samples never
            // throws for it.
            iq_encoding = (IQEncoding)br.ReadInt32();

            scale = br.ReadSingle();
            offset = br.ReadSingle();
            power_dbm = br.ReadSingle();
            phase_deg = br.ReadSingle();
            freq_hz = br.ReadSingle();
            sampling_freq_hz = br.ReadSingle();
            power_max_dbm = br.ReadSingle();
            power_p90_dbm = br.ReadSingle();
            pulse_width_sec = br.ReadSingle();
            unused = new Int32[4];
            for (int i = 0; i < unused.Length; i++)
            {
                unused[i] = br.ReadInt32();
            }

            // Rejects a negative count or one larger than the inherited Length before allocating,
            // so a corrupt header cannot request a huge array; a count of zero is allowed and
            // yields an empty IQData.
            if (n_samples < 0 || n_samples > Length)
            {
                throw new System.IO.InvalidDataException("Burst sample count does not fit in the packet.");
            }

            IQData = new IQSample[n_samples];

            for (int i = 0; i < n_samples; i++)
            {
                float I, Q;

                switch (iq_encoding)
                {
                    case IQEncoding.IWRF_IQ_ENCODING_FL32:
                        I = br.ReadSingle();
                        Q = br.ReadSingle();
                        break;

                    case IQEncoding.IWRF_IQ_ENCODING_SCALED_SI16:
                        // Scaled integers are mapped linearly: a raw value of 100 with scale 0.01
                        // and offset 0 gives 1.0.
                        I = br.ReadInt16() * scale + offset;
                        Q = br.ReadInt16() * scale + offset;
                        break;

                    case IQEncoding.IWRF_IQ_ENCODING_SCALED_SI32:

                        I = br.ReadInt32() * scale + offset;
                        Q = br.ReadInt32() * scale + offset;
                        break;

                    case IQEncoding.IWRF_IQ_ENCODING_DBM_PHASE_SI16:
                        I = br.ReadInt16() * scale + offset;
                        Q = (br.ReadInt16() * 360f) / 65536f;

                        break;

                    default:
                        throw new NotSupportedException();
                }
                IQData[i] = new IQSample(I, Q);

            }
        }



    }
}
