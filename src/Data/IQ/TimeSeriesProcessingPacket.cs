/*
 * Decodes time-series processing settings after the base constructor. Transmit/receive, phase, PRF
 * and pulse modes are cast to their enums. They are followed by PRTs, burst offset, gate geometry,
 * averaging and test-pulse values, then the polarization mode, two transmit flags, beam-indexing
 * settings, up to four PRTs with block-mode pulse counts, a sync mode and 18 reserved values, all
 * read in stream order.
 */
using System;
using GURU.Core.Data.IQ.IWRF;

namespace GURU.Core.Data.IQ
{
    public class TimeSeriesProcessingPacket : IWRFPacket
    {
        public TransmitReceiveMode xmit_rcv_mode;
        public TransmitPhaseMode xmit_phase_mode;

        public PRFMode prf_mode;
        public PulseType pulse_type;

        public float prt_usec; 
        public float prt2_usec; 

        private Int32 cal_type;
        private float burst_range_offset_m;

        public float pulse_width_us; 
        private float start_range_m; 
        public float gate_spacing_m; 
        private Int32 integration_cycle_pulses; 
        private Int32 clutter_filter_number; 
        private Int32 range_gate_averaging; 
        private Int32 max_gate; 
        private float test_power_dbm; 
        private float test_pulse_range_km; 
        private float test_pulse_length_usec; 

        public PolarizationMode pol_mode; 
        private Int32[] xmit_flag;

        private Int32 beams_are_indexed; 
        private Int32 specify_dwell_width; 
        private float indexed_beam_width_deg;
 
        private float indexed_beam_spacing_deg;
 
        private Int32 num_prts; 
        public float prt3_usec; 
        public float prt4_usec; 

        private Int32 block_mode_prt2_pulses; 
        private Int32 block_mode_prt3_pulses; 
        private Int32 block_mode_prt4_pulses; 
        private UInt32 pol_sync_mode; 
        private float[] unused; 

        public TimeSeriesProcessingPacket(System.IO.BinaryReader br) : base(br)

        {
            // Enum casts accept any integer, so an unexpected mode value is stored without error.
            xmit_rcv_mode = (TransmitReceiveMode)br.ReadInt32();
            xmit_phase_mode =(TransmitPhaseMode) br.ReadInt32();
            prf_mode = (PRFMode) br.ReadInt32();
            pulse_type = (PulseType) br.ReadInt32();

            // PRT values stay in microseconds exactly as read; nothing here converts them to
            // seconds.
            prt_usec = br.ReadSingle();
            prt2_usec = br.ReadSingle();
            cal_type = br.ReadInt32();
            burst_range_offset_m = br.ReadSingle();

            // pulse_width_us and gate_spacing_m are public alongside the PRTs and modes, while
            // start_range_m and the other values are read but kept private.
            pulse_width_us = br.ReadSingle();
            start_range_m = br.ReadSingle();
            gate_spacing_m = br.ReadSingle();
            integration_cycle_pulses = br.ReadInt32();
            clutter_filter_number = br.ReadInt32();
            range_gate_averaging = br.ReadInt32();
            max_gate = br.ReadInt32();
            test_power_dbm = br.ReadSingle();
            test_pulse_range_km = br.ReadSingle();
            test_pulse_length_usec = br.ReadSingle();

            pol_mode = (PolarizationMode) br.ReadInt32();
            // xmit_flag always holds two entries, filled in index order.
            xmit_flag = new Int32[2];
            xmit_flag[0] = br.ReadInt32();
            xmit_flag[1] = br.ReadInt32();

            beams_are_indexed = br.ReadInt32();
            specify_dwell_width = br.ReadInt32();
            indexed_beam_width_deg = br.ReadSingle();
            indexed_beam_spacing_deg = br.ReadSingle();

            // num_prts is stored separately; prt3_usec and prt4_usec are read whatever its value.
            num_prts = br.ReadInt32();
            prt3_usec = br.ReadSingle();
            prt4_usec = br.ReadSingle();
            block_mode_prt2_pulses = br.ReadInt32();
            block_mode_prt3_pulses = br.ReadInt32();
            block_mode_prt4_pulses = br.ReadInt32();
            // pol_sync_mode is read unsigned, which consumes the same four bytes as the signed
            // reads around it.
            pol_sync_mode = br.ReadUInt32();

            unused = new float[18];
            for (int i = 0; i < unused.Length; i++)
            {
                unused[i] = br.ReadInt32();
            }

        }
    }
}
