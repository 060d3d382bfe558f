/*
 * Decodes a transmit sample record after the base constructor, in stream order. It reads the h and
 * v powers, an offset, a sample count and sampling frequency, and the per-channel scale and offset
 * pairs. Then come two fixed tables of IWRF_N_TXSAMP raw integers for h and v, and 1001 reserved
 * words.
 */
using System;

namespace GURU.Core.Data.IQ
{
    public class TransmitSamplePacket : IWRFPacket
    {
        private float power_dbm_h;
        private float power_dbm_v;
        private Int32 offset;
        private Int32 n_samples;
        private float sampling_freq;
        private float scale_h;
        private float offset_h;
        private float scale_v;
        private float offset_v;
        private Int32[] samples_h;
        private Int32[] samples_v;
        private Int32[] unused;
        
        public TransmitSamplePacket(System.IO.BinaryReader br) : base(br)
        {
            power_dbm_h = br.ReadSingle();
            power_dbm_v = br.ReadSingle();
            offset = br.ReadInt32();
            n_samples = br.ReadInt32();
            sampling_freq = br.ReadSingle();
            scale_h = br.ReadSingle();
            offset_h = br.ReadSingle();
            scale_v = br.ReadSingle();
            offset_v = br.ReadSingle();
            // Both tables are read in full whatever n_samples says, and the raw integers are kept
            // unscaled; scale_h, offset_h, scale_v and offset_v are stored but not applied here.
            samples_h = new Int32[IWRF_N_TXSAMP];
            for (int i = 0; i < samples_h.Length; i++)
            {
                samples_h[i] = br.ReadInt32();
            }

            samples_v = new Int32[IWRF_N_TXSAMP];
            for (int i = 0; i < samples_v.Length; i++)
            {
                samples_v[i] = br.ReadInt32();
            }
            unused = new Int32[1001];
            for (int i = 0; i < unused.Length; i++)
            {
                unused[i] = br.ReadInt32();
            }
        }
    }
}
