/*
 * Decodes a scan segment definition after the base constructor. The fields are read in stream
 * order: scan identifiers and a time limit, manual and start angles, rate, limits and step,
 * direction flags and sweep count. Then come a fixed table of IWRF_MAX_FIXED_ANGLES angles,
 * optimizer and sun-scan settings, archive and switch flags, 455 reserved floats, and two
 * fixed-width name blocks.
 */
using System;

namespace GURU.Core.Data.IQ
{
    public class ScanSegmentPacket : IWRFPacket
    {
        private Int32 scan_mode;
        private Int32 follow_mode;
        private Int32 volume_num;
        private Int32 sweep_num;
        private Int32 time_limit;


        private float az_manual;
        private float el_manual;
        private float az_start;
        private float el_start;
        private float scan_rate;
        private float left_limit;
        private float right_limit;
        private float up_limit;
        private float down_limit;
        private float step;

        private float current_fixed_angle;
        private Int32 init_direction_cw;
        private Int32 init_direction_up;
        private Int32 n_sweeps;

        private float[] fixed_angles;


        private float optimizer_rmax_km;
        private float optimizer_htmax_km;
        private float optimizer_res_m;
        private float sun_scan_sector_width_az;
        private float sun_scan_sector_width_el;
        private Int32 timeseries_archive_enable;
        private Int32 waveguide_switch_position;
        private Int32 start_ppi_ccw;

        private float[] unused;

        private String segment_name;
        private String project_name;
        public ScanSegmentPacket(System.IO.BinaryReader br) : base(br)

        {
            scan_mode = br.ReadInt32();
            follow_mode = br.ReadInt32();
            volume_num = br.ReadInt32();
            sweep_num = br.ReadInt32();
            time_limit = br.ReadInt32();


            az_manual = br.ReadSingle();
            el_manual = br.ReadSingle();
            az_start = br.ReadSingle();
            el_start = br.ReadSingle();
            scan_rate = br.ReadSingle();
            left_limit = br.ReadSingle();
            right_limit = br.ReadSingle();
            up_limit = br.ReadSingle();
            down_limit = br.ReadSingle();
            step = br.ReadSingle();
            current_fixed_angle = br.ReadSingle();
            // The direction flags and n_sweeps are integers read between groups of floats; each
            // read moves the stream four bytes.
            init_direction_cw = br.ReadInt32();
            init_direction_up = br.ReadInt32();
            n_sweeps = br.ReadInt32();


            // The whole table is read whatever n_sweeps holds, so the stream position after it is
            // the same for every segment; entries beyond n_sweeps are kept as stored.
            fixed_angles = new float[IWRF_MAX_FIXED_ANGLES];
            for (int i = 0; i < fixed_angles.Length; i++)
            {
                fixed_angles[i] = br.ReadSingle();
            }

            optimizer_rmax_km = br.ReadSingle();
            optimizer_htmax_km = br.ReadSingle();
            optimizer_res_m = br.ReadSingle();
            sun_scan_sector_width_az = br.ReadSingle();
            sun_scan_sector_width_el = br.ReadSingle();
            timeseries_archive_enable = br.ReadInt32();
            waveguide_switch_position = br.ReadInt32();
            start_ppi_ccw = br.ReadInt32();

            // The 455 reserved floats separate the settings from the names; changing this count
            // shifts where segment_name starts.
            unused = new float[455];
            for (int i = 0; i < unused.Length; i++)
            {
                unused[i] = br.ReadSingle();
            }

            // Both names are read with ReadChars at fixed inherited widths and keep trailing
            // padding characters; the bytes consumed match the widths only when each character
            // takes one byte in the reader's encoding.
            segment_name = new String(br.ReadChars(IWRF_MAX_SEGMENT_NAME));
            project_name = new String(br.ReadChars(IWRF_MAX_PROJECT_NAME));


        }

    }
}
