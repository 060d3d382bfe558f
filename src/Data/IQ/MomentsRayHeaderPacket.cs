/*
 * Decodes the header of one moments ray after the base constructor. Scan identifiers, antenna
 * angles and scan rates, pulse and gate geometry, measured transmit powers and event flags are
 * read in stream order, then 23 reserved words. Every value is stored exactly as read, with no
 * conversion or range check.
 */
using System;

namespace GURU.Core.Data.IQ
{
    public class MomentsRayHeaderPacket : IWRFPacket
    {
        //The fields are in the order in which they must be written to disk.
        private Int32 volume_num;
        private Int32 sweep_num;
        private Int32 scan_mode;
        private Int32 follow_mode;
        private Int32 prf_mode;
        private Int32 polarization_mode;

        private float elevation;
        private float azimuth;
        private float fixed_angle;
        private float target_scan_rate;
        private float true_scan_rate;
        private Int32 is_indexed;
        private float angle_res;

        private Int32 antenna_transition;
        private float prt;
        private float prt_ratio;
        private float pulse_width_us;
        private Int32 n_samples;
        private Int32 n_fields;
        private Int32 n_gates;
        private float start_range_m;
        private float gate_spacing_m;
        private float nyquist_mps;
        private float unambig_range_km;
        private float meas_xmit_power_dbm_h;
        private float meas_xmit_power_dbm_v;
        private Int32 event_flags;

        private Int32[] unused;

        public MomentsRayHeaderPacket(System.IO.BinaryReader br) : base(br)

        {
            volume_num = br.ReadInt32();
            sweep_num = br.ReadInt32();
            scan_mode = br.ReadInt32();
            follow_mode = br.ReadInt32();
            prf_mode = br.ReadInt32();
            polarization_mode = br.ReadInt32();

            // Angles and scan rates are 32-bit floats, while is_indexed, among them, is an
            // integer; each read, integer or float, advances the stream by four bytes.
            elevation = br.ReadSingle();
            azimuth = br.ReadSingle();
            fixed_angle = br.ReadSingle();
            target_scan_rate = br.ReadSingle();
            true_scan_rate = br.ReadSingle();
            is_indexed = br.ReadInt32();
            angle_res = br.ReadSingle();

            antenna_transition = br.ReadInt32();
            prt = br.ReadSingle();
            prt_ratio = br.ReadSingle();
            pulse_width_us = br.ReadSingle();
            // This constructor reads no per-gate data, so n_samples, n_fields and n_gates are only
            // recorded as they arrive, including negative or zero values.
            n_samples = br.ReadInt32();
            n_fields = br.ReadInt32();
            n_gates = br.ReadInt32();

            start_range_m = br.ReadSingle();
            gate_spacing_m = br.ReadSingle();
            nyquist_mps = br.ReadSingle();
            unambig_range_km = br.ReadSingle();
            meas_xmit_power_dbm_h = br.ReadSingle();
            meas_xmit_power_dbm_v = br.ReadSingle();
            event_flags = br.ReadInt32();
            // The 23 reserved words complete this header, so the reader ends after them.
            unused = new Int32[23];
            for (int i = 0; i < unused.Length; i++)
            {
                unused[i] = br.ReadInt32();
            }

        }



    }
}
