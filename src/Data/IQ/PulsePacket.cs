/*
 * Decodes one pulse together with its IQ data. After the base constructor, a fixed block is read:
 * scan state, angles, timing, channel and gate counts, per-channel arrays of IWRF_MAX_CHAN
 * entries, and scaling values. Then, for every channel, n_gates + n_gates_burst samples are
 * decoded according to iq_encoding. Each sample is stamped with the pulse's prt. The reads must
 * stay in this order, since each one begins where the previous one ended.
 */
using System;
using GURU.Core.Data.IQ.IWRF;

namespace GURU.Core.Data.IQ
{
    public class PulsePacket : IWRFPacket
    {

        public BurstHeaderPacket PulseData;
        private Int64 pulse_seq_num;
        private Int32 scan_mode;
        private Int32 follow_mode;
        private Int32 volume_num;
        private Int32 sweep_num;
        public float fixed_el;
        public float fixed_az;
        public float elevation;
        public float azimuth;
        public float prt;
        public float prt_next;
        private float pulse_width_us;
        public Int32 n_gates;
        private Int32 n_channels;
        private IQEncoding iq_encoding;
        private Int32 hv_flag;

        private Int32 antenna_transition;
        private Int32 phase_cohered;
        private Int32 status;
        private Int32 n_data;
        private Int32[] iq_offset;
        private float[] burst_mag;
        private float[] burst_arg;
        private float[] burst_arg_diff;
        private float scale;
        private float offset;
        private Int32 n_gates_burst;
        private float start_range_m;
        private float gate_spacing_m;
        private Int32 event_flags;
        private Int32 txrx_state;
        private Int32[] unused;
        /// <summary>
        /// Indexed as [channel][sample], and each inner array holds n_gates + n_gates_burst samples
        /// for that channel.
        /// </summary>
        public IQSample[][] IQData;

        public PulsePacket(System.IO.BinaryReader br) : base(br)

        {
            pulse_seq_num = br.ReadInt64();
            scan_mode = br.ReadInt32();
            follow_mode = br.ReadInt32();
            volume_num = br.ReadInt32();
            sweep_num = br.ReadInt32();
            fixed_el = br.ReadSingle();
            fixed_az = br.ReadSingle();
            elevation = br.ReadSingle();
            azimuth = br.ReadSingle();
            prt = br.ReadSingle();
            prt_next = br.ReadSingle();
            pulse_width_us = br.ReadSingle();
            n_gates = br.ReadInt32();
            n_channels = br.ReadInt32();
            iq_encoding = (IQEncoding) br.ReadInt32();
            hv_flag = br.ReadInt32();

            antenna_transition = br.ReadInt32();
            phase_cohered = br.ReadInt32();
            status = br.ReadInt32();
            n_data = br.ReadInt32();
            // These four arrays always hold IWRF_MAX_CHAN entries whatever n_channels says, so the
            // stream always moves by the full fixed block; entries beyond n_channels are read but
            // not used here.
            iq_offset = new Int32[IWRF_MAX_CHAN];
            for (int i = 0; i < iq_offset.Length; i++)
            {
                iq_offset[i] = br.ReadInt32();
            }

            burst_mag = new float[IWRF_MAX_CHAN];
            for (int i = 0; i < burst_mag.Length; i++)
            {
                burst_mag[i] = br.ReadSingle();
            }

            burst_arg = new float[IWRF_MAX_CHAN];
            for (int i = 0; i < burst_arg.Length; i++)
            {
                burst_arg[i] = br.ReadSingle();
            }

            burst_arg_diff = new float[IWRF_MAX_CHAN];
            for (int i = 0; i < burst_arg_diff.Length; i++)
            {
                burst_arg_diff[i] = br.ReadSingle();
            }

            scale = br.ReadSingle();
            offset = br.ReadSingle();
            n_gates_burst = br.ReadInt32();
            start_range_m = br.ReadSingle();
            gate_spacing_m = br.ReadSingle();
            event_flags = br.ReadInt32();
            txrx_state = br.ReadInt32();
            unused = new Int32[6];
            for (int i = 0; i < unused.Length; i++)
            {
                unused[i] = br.ReadInt32();
            }

            // The counts are checked before any allocation, and negative counts are rejected. The
            // total is computed in long, so n_channels times a large gate sum cannot wrap. For
            // example, 2 channels with 1000 gates and 0 burst gates need 2000 <= Length. The
            // separate n_channels test catches many channels with zero gates, where the product is
            // 0.
            if (n_channels < 0 || n_gates < 0 || n_gates_burst < 0 ||
                n_channels * ((long)n_gates + n_gates_burst) > Length ||
                n_channels > Length)
            {
                throw new System.IO.InvalidDataException("Pulse sample counts do not fit in the packet.");
            }

            IQData = new IQSample[n_channels][];

            for (int c = 0; c < n_channels; c++)
            {
                // A channel's n_gates and n_gates_burst samples are read one after another into a
                // single array; no boundary between the two groups is kept.
                IQData[c] = new IQSample[n_gates + n_gates_burst];
                for (int i = 0; i < IQData[c].Length; i++)
                {
                    float I, Q;

                    switch (iq_encoding)
                    {
                        case IQEncoding.IWRF_IQ_ENCODING_FL32:
                            I = br.ReadSingle();
                            Q = br.ReadSingle();
                            break;

                        case IQEncoding.IWRF_IQ_ENCODING_SCALED_SI16:
                            // For example, raw 200 with scale 0.5 and offset -1 gives 99.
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
                            // An encoding with no case here throws only once a sample is reached,
                            // so with zero channels or zero gates no exception is raised.
                            throw new NotSupportedException();
                    }
                    IQData[c][i] = new IQSample(I, Q);
                    // Every sample in the pulse gets the same prt value, taken from the header as
                    // read.
                    IQData[c][i].PRTSecs = prt;

                }

            }
        }
    }
}
