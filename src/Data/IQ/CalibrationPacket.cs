/*
 * Decodes a calibration record after the base constructor: fifty-seven 32-bit floats covering
 * wavelength, beamwidths, gains, powers, losses, radar constants, noise, receiver and reference
 * values, then forty-nine reserved words, then a fixed-width radar name. All values are stored
 * exactly as read, with no conversion or validation, and every read begins where the previous one
 * ended.
 */
using System;

namespace GURU.Core.Data.IQ
{
    public class CalibrationPacket : IWRFPacket
    {
        /// <summary>
        /// The field declarations mirror the constructor's read order one for one, so adding,
        /// removing or moving a value means changing both places together.
        /// </summary>
        private float wavelength_cm;
        private float beamwidth_deg_h;
        private float beamwidth_deg_v;
        private float gain_ant_db_h;
        private float gain_ant_db_v;
        private float pulse_width_us;
        private float xmit_power_dbm_h;
        private float xmit_power_dbm_v;
        private float two_way_waveguide_loss_db_h;
        private float two_way_waveguide_loss_db_v;
        private float two_way_radome_loss_db_h;
        private float two_way_radome_loss_db_v;
        private float receiver_mismatch_loss_db;
        private float radar_constant_h;
        private float radar_constant_v;
        /// <summary>
        /// Quantities with hc, hx, vc and vx suffixes arrive as four consecutive floats in that
        /// order, and the assignments below rely on that order.
        /// </summary>
        private float noise_dbm_hc;
        private float noise_dbm_hx;
        private float noise_dbm_vc;
        private float noise_dbm_vx;
        private float receiver_gain_db_hc;
        private float receiver_gain_db_hx;
        private float receiver_gain_db_vc;
        private float receiver_gain_db_vx;
        private float base_dbz_1km_hc;
        private float base_dbz_1km_hx;
        private float base_dbz_1km_vc;
        private float base_dbz_1km_vx;
        private float sun_power_dbm_hc;
        private float sun_power_dbm_hx;
        private float sun_power_dbm_vc;
        private float sun_power_dbm_vx;
        private float noise_source_power_dbm_h;
        private float noise_source_power_dbm_v;
        private float power_meas_loss_db_h;
        private float power_meas_loss_db_v;
        private float coupler_forward_loss_db_h;
        private float coupler_forward_loss_db_v;
        private float test_power_dbm_h;
        private float test_power_dbm_v;
        private float zdr_correction_db;
        private float ldr_correction_db_h;
        private float ldr_correction_db_v;
        private float phidp_rot_deg;
        private float receiver_slope_hc;
        private float receiver_slope_hx;
        private float receiver_slope_vc;
        private float receiver_slope_vx;
        private float i0_dbm_hc;
        private float i0_dbm_hx;
        private float i0_dbm_vc;
        private float i0_dbm_vx;
        private float dynamic_range_db_hc;
        private float dynamic_range_db_hx;
        private float dynamic_range_db_vc;
        private float dynamic_range_db_vx;
        private float k_squared_water;
        private float dbz_correction;

        private Int32[] unused;

        /// <summary>
        /// Holds the text from the packet's trailing fixed-length character block, including any
        /// padding characters, because new String keeps every character it is given.
        /// </summary>
        private String RadarName;
        public CalibrationPacket(System.IO.BinaryReader br) : base(br)

        {
            // The first float read here is the one immediately after whatever the base constructor
            // consumed from the same reader.
            wavelength_cm = br.ReadSingle();
            beamwidth_deg_h = br.ReadSingle();
            beamwidth_deg_v = br.ReadSingle();
            gain_ant_db_h = br.ReadSingle();
            gain_ant_db_v = br.ReadSingle();
            pulse_width_us = br.ReadSingle();
            xmit_power_dbm_h = br.ReadSingle();
            xmit_power_dbm_v = br.ReadSingle();
            two_way_waveguide_loss_db_h = br.ReadSingle();
            two_way_waveguide_loss_db_v = br.ReadSingle();
            two_way_radome_loss_db_h = br.ReadSingle();
            two_way_radome_loss_db_v = br.ReadSingle();
            receiver_mismatch_loss_db = br.ReadSingle();
            radar_constant_h = br.ReadSingle();
            radar_constant_v = br.ReadSingle();
            noise_dbm_hc = br.ReadSingle();
            noise_dbm_hx = br.ReadSingle();
            noise_dbm_vc = br.ReadSingle();
            noise_dbm_vx = br.ReadSingle();
            receiver_gain_db_hc = br.ReadSingle();
            receiver_gain_db_hx = br.ReadSingle();
            receiver_gain_db_vc = br.ReadSingle();
            receiver_gain_db_vx = br.ReadSingle();
            // The base_dbz_1km group directly follows the receiver gains; one missing or extra
            // read anywhere above shifts every later value by four bytes.
            base_dbz_1km_hc = br.ReadSingle();
            base_dbz_1km_hx = br.ReadSingle();
            base_dbz_1km_vc = br.ReadSingle();
            base_dbz_1km_vx = br.ReadSingle();
            sun_power_dbm_hc = br.ReadSingle();
            sun_power_dbm_hx = br.ReadSingle();
            sun_power_dbm_vc = br.ReadSingle();
            sun_power_dbm_vx = br.ReadSingle();
            noise_source_power_dbm_h = br.ReadSingle();
            noise_source_power_dbm_v = br.ReadSingle();
            power_meas_loss_db_h = br.ReadSingle();
            power_meas_loss_db_v = br.ReadSingle();
            coupler_forward_loss_db_h = br.ReadSingle();
            coupler_forward_loss_db_v = br.ReadSingle();
            test_power_dbm_h = br.ReadSingle();
            test_power_dbm_v = br.ReadSingle();
            zdr_correction_db = br.ReadSingle();
            ldr_correction_db_h = br.ReadSingle();
            ldr_correction_db_v = br.ReadSingle();
            phidp_rot_deg = br.ReadSingle();
            receiver_slope_hc = br.ReadSingle();
            receiver_slope_hx = br.ReadSingle();
            receiver_slope_vc = br.ReadSingle();
            receiver_slope_vx = br.ReadSingle();
            i0_dbm_hc = br.ReadSingle();
            i0_dbm_hx = br.ReadSingle();
            i0_dbm_vc = br.ReadSingle();
            i0_dbm_vx = br.ReadSingle();
            dynamic_range_db_hc = br.ReadSingle();
            dynamic_range_db_hx = br.ReadSingle();
            dynamic_range_db_vc = br.ReadSingle();
            dynamic_range_db_vx = br.ReadSingle();
            k_squared_water = br.ReadSingle();
            dbz_correction = br.ReadSingle();

            // Forty-nine reserved 32-bit words sit between the last calibration float and the
            // name; reading them keeps the name aligned, and no other code in this class uses
            // their values.
            unused = new Int32[49];
            for (int i = 0; i < unused.Length; i++)
            {
                unused[i] = br.ReadInt32();
            }

            // ReadChars counts characters decoded with the reader's encoding, not bytes. It
            // consumes exactly IWRF_MAX_RADAR_NAME bytes only when every character takes one byte,
            // and trailing zero characters stay in the string.
            RadarName = new String(br.ReadChars(IWRF_MAX_RADAR_NAME));


        }



    }
}
