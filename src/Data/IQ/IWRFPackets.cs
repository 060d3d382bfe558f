using System;
using System.Linq;
using System.IO;
using GURU.Core.Data.IQ.IWRF;

namespace GURU.Core.Data.IQ
{
    #region Packet Types

    /// <summary>
    /// IWRF Radar info packet (type IWRF_RADAR_INFO_PACKET_ID)
    /// </summary>
    public class RadarInfoPacket : IWRFPacket
    {
        /// <summary>
        /// Each packet is read field by field in declaration order, little-endian, as BinaryReader
        /// always reads. Changing the order, count or width of any read shifts every field after
        /// it.
        /// </summary>
        private float latitude_deg;
        private float longitude_deg;
        private float altitude_m;
        private Int32 platform_type;
        public float beamwidth_deg_h;
        public float beamwidth_deg_v;
        private float wavelength_cm;
        public float nominal_gain_ant_db_h;
        public float nominal_gain_ant_db_v;
        private float[] unused; // unused[25];
        private string radar_name; // radar_name[32];
        private string site_name; // site_name[32];

        public RadarInfoPacket(BinaryReader br) : base(br)
        {
            latitude_deg = br.ReadSingle();
            longitude_deg = br.ReadSingle();
            altitude_m = br.ReadSingle();
            platform_type = br.ReadInt32();
            beamwidth_deg_h = br.ReadSingle();
            beamwidth_deg_v = br.ReadSingle();
            wavelength_cm = br.ReadSingle();
            nominal_gain_ant_db_h = br.ReadSingle();
            nominal_gain_ant_db_v = br.ReadSingle();
            unused = new float[25];
            // The 25 padding floats are consumed only to move the reader to radar_name. The unused
            // array is not filled.
            for (int i = 0; i < unused.Length; i++)
            {
                br.ReadSingle();
            }
            // Fixed 32-character fields. new string keeps any trailing '\0' padding, so names can
            // end in null characters.
            radar_name = new string(br.ReadChars(IWRF_MAX_RADAR_NAME));
            site_name = new string(br.ReadChars(IWRF_MAX_SITE_NAME));
        }


    }

    /// <summary>
    /// IWRF scan segment packet (type IWRF_SCAN_SEGMENT_PACKET_ID)
    /// </summary>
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
        private float[] fixed_angles; // fixed_angles[512];
        private float optimizer_rmax_km;
        private float optimizer_htmax_km;
        private float optimizer_res_m;
        private float sun_scan_sector_width_az;
        private float sun_scan_sector_width_el;
        private Int32 timeseries_archive_enable;
        private Int32 waveguide_switch_position;
        private Int32 start_ppi_ccw;
        private float[] unused; // float unused[455];
        private string segment_name; // segment_name[32];
        private string project_name; // project_name[32];

        public ScanSegmentPacket(BinaryReader br) : base(br)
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
            init_direction_cw = br.ReadInt32();
            init_direction_up = br.ReadInt32();
            n_sweeps = br.ReadInt32();
            // All 512 slots are read whatever n_sweeps holds, because the record has a fixed size.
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
            // 455 padding floats close the numeric part, and the two names follow them.
            unused = new float[455];
            for (int i = 0; i < unused.Length; i++)
            {
                unused[i] = br.ReadSingle();
            }
            segment_name = new string(br.ReadChars(IWRF_MAX_SEGMENT_NAME));
            project_name = new string(br.ReadChars(IWRF_MAX_PROJECT_NAME));
        }


    }

    /// <summary>
    /// IWRF antenna correction packet (type IWRF_ANTENNA_CORRECTION_PACKET_ID)
    /// </summary>
    public class AntennaCorrectionPacket : IWRFPacket
    {
        private float az_correction;
        private float el_correction;
        private float[] unused; // unused[16]

        public AntennaCorrectionPacket(BinaryReader br) : base(br)
        {
            az_correction = br.ReadSingle();
            el_correction = br.ReadSingle();
            unused = new float[16];
            for(int i = 0; i < unused.Length;i++)
            {
                unused[i] = br.ReadSingle();
            }
        }

    }
    /// <summary>
    /// IWRF time series processing packet (type IWRF_TS_PROCESSING_PACKET_ID)
    /// Information about the processing of the time series.
    /// This information should not change within a file,
    /// but if it does, it must be applied to every beam
    /// from the time that it is received until the next packet arrives.
    /// </summary>
    public class TimeSeriesProcessingPacket : IWRFPacket
    {
        public TransmitReceiveMode xmit_rcv_mode;
        public TransmitPhaseMode xmit_phase_mode;
        public PRFMode prf_mode;
        public PulseType pulse_type;
        public float prt_usec;                      // pulse repetition time, usec
        public float prt2_usec;                     // pulse repetition time for second PRT in usec
        private Int32 cal_type;
        private float burst_range_offset_m;
        public float pulse_width_us;                // in usec
        private float start_range_m;                // (in m)
        public float gate_spacing_m;                // (in m)
        private Int32 integration_cycle_pulses;
        private Int32 clutter_filter_number;
        private Int32 range_gate_averaging;
        private Int32 max_gate;

        private float test_power_dbm;
        private float test_pulse_range_km;
        private float test_pulse_length_usec;
        public PolarizationMode pol_mode;
        private Int32[] xmit_flag; // xmit_flag[2]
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
        private float[] unused; // unused[18]

        public TimeSeriesProcessingPacket(BinaryReader br) : base(br)
        {
            // These enum casts never fail. A number with no named member is stored unchanged.
            xmit_rcv_mode = (TransmitReceiveMode)br.ReadInt32();
            xmit_phase_mode = (TransmitPhaseMode)br.ReadInt32();
            prf_mode = (PRFMode)br.ReadInt32();
            pulse_type = (PulseType)br.ReadInt32();
            prt_usec = br.ReadSingle();
            prt2_usec = br.ReadSingle();
            cal_type = br.ReadInt32();
            burst_range_offset_m = br.ReadSingle();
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
            pol_mode = (PolarizationMode)br.ReadInt32();
            xmit_flag = new Int32[2];
            xmit_flag[0] = br.ReadInt32();
            xmit_flag[1] = br.ReadInt32();
            beams_are_indexed = br.ReadInt32();
            specify_dwell_width = br.ReadInt32();
            indexed_beam_width_deg = br.ReadSingle();
            indexed_beam_spacing_deg = br.ReadSingle();
            num_prts = br.ReadInt32();
            prt3_usec = br.ReadSingle();
            prt4_usec = br.ReadSingle();
            block_mode_prt2_pulses = br.ReadInt32();
            block_mode_prt3_pulses = br.ReadInt32();
            block_mode_prt4_pulses = br.ReadInt32();
            pol_sync_mode = br.ReadUInt32();
            // Eighteen four-byte words are consumed. Each ReadInt32 value is converted numerically
            // to float when stored.
            unused = new float[18];
            for (int i = 0; i < unused.Length; i++)
            {
                unused[i] = br.ReadInt32();
            }

        }

    }

    /// <summary>
    /// IWRF transmit power packet (type IWRF_XMIT_POWER_PACKET_ID)
    /// Transmit power from the pulse power sensor and/or the
    /// average transmit power meter.
    /// The value is at the point where the num - ber is measured.
    /// </summary>
    public class TransmitPowerPacket : IWRFPacket
    {
        private float power_dbm_h;
        private float power_dbm_v;
        private Int32[] unused; // unused[16]

        public TransmitPowerPacket(BinaryReader br) : base(br)
        {
            power_dbm_h = br.ReadSingle();
            power_dbm_v = br.ReadSingle();
            unused = new Int32[16];
            for(int i = 0; i < unused.Length;i++)
            {
                unused[i] = br.ReadInt32();
            }
        }


    }

    /// <summary>
    /// IWRF transmit sample packet (type IWRF_XMIT_SAMPLE_PACKET_ID)
    /// </summary>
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
        private Int32[] samples_h; // samples_h[512]
        private Int32[] samples_v; // samples_v[512]
        private Int32[] unused; // unused[1001]

        public TransmitSamplePacket(BinaryReader br) : base(br)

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
            // Both sample arrays always take 512 entries whatever n_samples holds, because the
            // layout is fixed.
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
            // 1001 padding words end the fixed-size record.
            unused = new Int32[1001];
            for (int i = 0; i < unused.Length; i++)
            {
                unused[i] = br.ReadInt32();
            }
        }
    }

    /// <summary>
    /// IWRF transmit sample packet V2 (type IWRF_XMIT_SAMPLE_V2_PACKET_ID)
    /// </summary>
    public class TransmitSampleV2Packet : IWRFPacket
    {
        private Int32 n_samples;
        private Int32 n_channels;
        private Int32[] unused; // unused[6]

        public TransmitSampleV2Packet(BinaryReader br) : base(br)
        {
            // Only the fixed header is read. The reader stops right after the six unused words.
            n_samples = br.ReadInt32();
            n_channels = br.ReadInt32();
            unused = new Int32[6];
            for (int i = 0; i < unused.Length; i++)
            {
                unused[i] = br.ReadInt32();
            }
        }
    }

    /// <summary>
    /// IWRF burst packet header (type IWRF_BURST_HEADER_PACKET_ID)
    ///
    ///  Packet header - always immediately follows the radar info packet.
    ///
    /// If iq_encoding is IWRF_IQ_ENCODING_FL32, the id data ordering is
    /// xmit, co iq - i, co iq - q, cx iq - i, cx iq - q for every range gate.
    ///
    /// If the time series is composed of 16 - bit fixed point values, the scale
    /// and offset are required to convert from the short int value to floating
    /// point.The id value is converted to floating point by the following :
    ///
    /// ID_Float = ID_short * scale + offset;
    ///
    /// For example, the CP - 2 time series is defined to range from -1.0 to almost
    /// +1.0 in each id channel.The values should be saved with the fol - lowing
    /// scale and offset :
    /// scale = 1.0 / 32767.0 = 0.000030518
    /// offset = 0.0
    /// </summary>
    public class BurstHeaderPacket : IWRFPacket
    {
        /// <summary>
        /// Burst header: fixed fields, then n_samples samples whose width depends on iq_encoding.
        /// FL32 and SI32 take eight bytes per sample, and the SI16 forms take four.
        /// </summary>
        private Int64 pulse_seq_num;
        private Int32 n_samples;
        private Int32 channel_id; // 0 = pol, co-polar, 1 = cross polar
        private IQEncoding iq_encoding;
        private float scale;
        private float offset;

        /// <summary>
        /// Burst samples (dBM)
        /// </summary>
        public float power_dbm;

        private float phase_deg; // degrees

        /// <summary>
        /// Transmit frequency (Hz)
        /// </summary>
        public float freq_hz; // transmit frequency (Hz)

        /// <summary>
        /// Sampling rate (Hz)
        /// </summary>
        public float sampling_freq_hz; // sampling rate (Hz)
        
        private float power_max_dbm;
        private float power_p90_dbm;

        /// <summary>
        /// Pulse width (sec)
        /// </summary>
        public float pulse_width_sec;
        private Int32[] unused; // unused[4]
        public IQSample[] IQData;

        public BurstHeaderPacket(BinaryReader br) : base(br)
        {
            pulse_seq_num = br.ReadInt64();
            n_samples = br.ReadInt32();
            channel_id = br.ReadInt32();
            // An enum cast never fails. An undefined number is stored unchanged and reaches the
            // default branch below, which throws.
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

            // every encoding takes at least four bytes per sample
            if (n_samples < 0 || n_samples > this.Length / 4)
            {
                // Thrown before any sample is read. A negative count would otherwise fail at the
                // array allocation instead. Example: a Length of 2048 admits at most 512 samples.
                throw new InvalidDataException("Burst sample count does not fit the packet length");
            }

            IQData = new IQSample[n_samples];
            for(int sampleIndex = 0; sampleIndex < n_samples; sampleIndex++)
            {
                float I; // in phase segment of IQ data
                float Q; // quadrature segment of IQ data
                switch (iq_encoding)
                {
                    case IQEncoding.IWRF_IQ_ENCODING_FL32:
                        I = br.ReadSingle();
                        Q = br.ReadSingle();
                        break;
                    case IQEncoding.IWRF_IQ_ENCODING_SCALED_SI16:
                        // Example with scale 1/32767 and offset 0: raw 32767 gives 1.0 and raw
                        // −32768 gives about −1.00003.
                        I = br.ReadInt16() * scale + offset;
                        Q = br.ReadInt16() * scale + offset;
                        break;
                    case IQEncoding.IWRF_IQ_ENCODING_SCALED_SI32:
                        I = br.ReadInt32() * scale + offset;
                        Q = br.ReadInt32() * scale + offset;
                        break;
                    case IQEncoding.IWRF_IQ_ENCODING_DBM_PHASE_SI16:
                        I = br.ReadInt16() * scale + offset;
                        // The second value is a phase in degrees: raw*360/65536. Raw 8192 gives
                        // 45, and the range is [−180, 180).
                        Q = br.ReadInt16() * 360.0f / 65536.0f;
                        break;
                    case IQEncoding.IWRF_IQ_ENCODING_NOT_SET:
                    case IQEncoding.IWRF_IQ_ENCODING_SIGMET_FL16:
                    case IQEncoding.IWRF_IQ_ENCODING_LAST:
                    default:
                        // The exception escapes the constructor with the reader stopped partway
                        // through the samples.
                        throw new NotSupportedException();
                }
                IQData[sampleIndex] = new IQSample(I, Q);
            }

        }

    }
    
    /// <summary>
    /// Status packet: one length word, 17 unused words, then xml_len characters of XML. Only the RF
    /// frequency is taken from that XML.
    /// </summary>
    public class StatusXMLPacket : IWRFPacket
    {
        private Int32 xml_len;
        private Int32[] unused; // unused[17]
        private string XML;
        private System.Xml.XmlDocument XMLDoc;
        /// <summary>
        /// Stays negative infinity when the node is missing (nodeList[0] is null and the
        /// dereference throws), when its text is not a number, or when it is out of range. All of
        /// these are swallowed by the empty catch.
        /// </summary>
        public double MeasuredFrequency = double.NegativeInfinity;

        



        public StatusXMLPacket(BinaryReader br) : base(br)
        {
            xml_len = br.ReadInt32();
            unused = new Int32[17];
            for (int i = 0; i < unused.Length; i++)
            {
                unused[i] = br.ReadInt32();
            }
            
            // xml_len is checked against Length as an upper bound before anything is allocated or
            // read. A negative value is rejected here.
            if (xml_len < 0 || xml_len > this.Length)
            {
                throw new InvalidDataException("Status XML length does not fit the packet length");
            }

            // ReadChars decodes with the reader's encoding, so xml_len counts characters, which
            // need not equal bytes.
            XML = new string(br.ReadChars(xml_len));
            XMLDoc = new System.Xml.XmlDocument();
            // With no resolver, LoadXml does not fetch external DTDs or entities that the document
            // refers to.
            XMLDoc.XmlResolver = null;
            // The last character is dropped before parsing. xml_len must be at least 1, because
            // with zero the string is empty and Substring throws ArgumentOutOfRangeException. This
            // parse is outside the try, so malformed XML throws XmlException out of the
            // constructor.
            XMLDoc.LoadXml(XML.Substring(0, XML.Length-1));
            try
            {
                // Only the first matching node is used. XPath is case-sensitive, and the path is
                // absolute, so a different root element matches nothing.
                var nodeList = XMLDoc.SelectNodes("/DowStatus/TransmitterStatus/RfFreqHz");
                // InvariantCulture makes '.' the decimal separator on every machine, so "1234.5"
                // parses the same whatever the locale.
                MeasuredFrequency = Convert.ToDouble( nodeList[0].InnerText, System.Globalization.CultureInfo.InvariantCulture);
            }
            catch
            {

            }



        }
    }
    
    /// <summary>
    /// IWRF antenna angles packet (type IWRF_ANTENNA_ANGLES_PACKET_ID)
    /// </summary>
    public class AntennaAnglesPacket: IWRFPacket
    {
        private Int32 scan_mode;
        private Int32 follow_mode;
        private Int32 volume_num;
        private Int32 sweep_num;
        private float fixed_el;
        private float fixed_az;
        private float elevation;
        private float azimuth;
        private Int32 antenna_transition;
        private Int32 status;
        private Int32 event_flags;
        private Int32[] unused; // unused[7];

        public AntennaAnglesPacket(BinaryReader br) : base(br)
        {
            scan_mode = br.ReadInt32();
            follow_mode = br.ReadInt32();
            volume_num = br.ReadInt32();
            sweep_num = br.ReadInt32();
            fixed_el = br.ReadSingle();
            fixed_az = br.ReadSingle();
            elevation = br.ReadSingle();
            azimuth = br.ReadSingle();
            antenna_transition = br.ReadInt32();
            status = br.ReadInt32();
            event_flags = br.ReadInt32();
            unused = new Int32[7];
            for (int i = 0; i < unused.Length; i++)
            {
                unused[i] = br.ReadInt32();
            }
        }
    }
    
    /// <summary>
    /// Calibration packet (type IWRF_CALIBRATION_PACKET_ID)
    /// See calibration parameters in struct definition
    ///    wavelength_cm = Wavelength of radar system in cm.
    ///    beamwidth_deg_h = Antenna beamwidth in horizontal plane (degrees)
    ///    beamwidth_deg_v = Antenna beamwidth in vertical plane (degrees)
    ///    antenna_gain_db_h = Horizontal antenna gain (dB)
    ///    antenna_gain_db_v = Vertical antenna gain (dB)
    ///    xmit_power_dbm_h = Horizontal transmit power (dBM)
    ///    xmit_power_dbm_v = Vertical transmit power (dBM).
    ///    two_way_waveguide_loss_db_h = Horizontal waveguide loss (two-way) (dB)
    ///    two_way_waveguide_loss_db_v = Vertical waveguide loss (two-way) (dB).
    ///    two_way_radome_loss_db_h= Horizontal radome loss (two-way) (dB).
    ///    two_way_radome_loss_db_v = Vertical radome loss (two-way) (dB).
    ///    receiver_mismatch_loss_db = mismatch loss of the receiver due to 
    ///      incomplete matching of the V and H channels, which can occur 
    ///      for example when S-polarized energy is transmitted and P-polarized 
    ///      energy is received, and the power is measured in both channels 
    ///      as though the system was H-polarized (dB).
    ///    radar_constant_h = Constant for horizontal radar calibration.
    ///    radar_constant_v = Constant for vertical radar calibration.
    ///    noise_dbm_h = noise power at dbz_1km_at receiver in the 
    ///       horizontal channel - used for detecting noisy input 
    ///       spectra (similar to normal noise power).
    ///    noise_dbm_v = noise power at base dbz_1km, at receiver in the 
    ///      vertical channel - used for Doppler spectra.
    ///    receiver_gain_db_h = gain in the receiver up to its A/D 
    ///      converter for the horizontal channel.
    ///    receiver_gain_db_v = gain in the receiver up to its A/D 
    ///      converter for the vertical channel.
    ///    base_dbz_1km = Reflectivity (dBZ at 1 km, STALO = -62) which is 
    ///      required to detect the signal above noise for this calibration.
    ///    sun_power_dbm_h = horizontal power of solar flux at sensor (dBm) (NOT USED). 
    ///    sun_power_dbm_v = vertical power of solar flux at sensor (dBm) (NOT USED).
    ///    noise_source_power_dbm_h = the average of measured noise source power
    ///      from the horizontal transmitter.
    ///    noise_source_power_dbm_v = the average of measured noise source power 
    ///      from the vertical transmitter.
    ///    power_meas_loss_db_h = the -10*log10(r) of the reflected power from the 
    ///      directional coupler near the transmitter, i.e power reflected from the 
    ///      structure inside the antenna and back through the waveguide in the 
    ///      horizontal channel.
    ///    power_meas_loss_db_v = the -10*log10(r) of the reflected power from the 
    ///      directional coupler near the transmitter, i.e. power reflected from the 
    ///      structure inside the antenna and back through the waveguide in the 
    ///      vertical channel.
    ///    coupler_forward loss_db_h = Horizontal Coupler Loss of the signal incident at the 
    ///      antenna (dB) (NOT USED!!.
    ///    coupler_forward_loss_db_v = Vertical Coupler Loss of the signal incident at the 
    ///      antenna (dB) (NOT USED!!).
    ///    test_power_dbm_h = Power at the end of the waveguide in dBm for the
    ///      horizontal channel calculated from the test pulse.
    ///    test_power_dbm_v = Power at the end of the waveguide in dBm for the
    ///      horizontal channel calculated from the test pulse.
    ///    zdr_correction_db = antenna correction that should always be 
    ///      added to dBZDR values. Not all ray headers contain
    ///      this correction, but the QC DZDR routine will add the
    ///      correction from the last calibration packet.
    ///    ldr_correction_db_h = antenna correction that should always be added 
    ///      to dBz LDR values in the H channel.
    ///    ldr_correction_db_v = antenna correction that should always be added 
    ///      to dBz LDR values in the H channel.
    ///    system_phidp_deg = the system phase error from dual-polarized
    ///      antennas which do not have orthogonal feedhorn components.
    ///      Also, this will be approxomately -1.0 degrees if the
    ///      linear depolarization ratio is zero (should be disgarded).
    ///      You should use our cal routines to correct for this to be safe.
    ///    receiver_slope_h = k (dBZ/A/D count) for horizontal channel
    ///    receiver_slope_v = k (dBZ/A/D count) for vertical channel
    ///    receiver_gain_db_co =  gain of the horizontal copolar power detector (dB)
    ///    receiver_gain_db_cross = gain of the vertical cross power  detector (dB)
    ///    base_dbz_1km_hc = Reflectivy 1 km at ANT for co-polar channel
    ///    base_dbz_1km_hx = Reflectivy 1 km at ANT for cross-polar channel
    ///    base_dbz_1km_vc = Reflectivy 1 km at ANT for co-polar channel
    ///    base_dbz_1km_vx = Reflectivy 1 km at ANT for cross-polar channel
    ///    dynamic_range_db_hc = linear dynamic range for all spectral based calculations
    ///				on H measurements
    ///    dynamic_range_db_hx = linear dynamic range for all spectral based calculations
    ///				on HV measurements
    ///    dynamic_range_db_vc = linear dynamic range for all spectral based calculations
    ///				on vertical measurements
    ///    dynamic_range_db_vx = linear dynamic range for all spectral based calculations
    ///				on cross-pol V measurements
    ///    ts_processing_mode = the mode of the time series processing, which is primarily
    ///      for matching the internal calibration arrays to the correct
    ///      array.
    ///    k_squared_water = water dielectric factor.
    ///    radar_name = Radar name (32).
    /// </summary>
    public class CalibrationPacket : IWRFPacket
    {
        /// <summary>
        /// Fixed-order record: 57 floats, 49 padding words, then a 32-character radar name.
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
        private Int32[] unused; // unused[49]
        private string RadarName; // radar_name[32]

        public CalibrationPacket(BinaryReader br) : base(br)
        {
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
            unused = new Int32[49];
            for (int i = 0; i < unused.Length; i++)
            {
                unused[i] = br.ReadInt32();
            }
            RadarName = new string(br.ReadChars(IWRF_MAX_RADAR_NAME));
        }
    }

    /// <summary>
    /// IWRF event notice packet (type IWRF_EVENT_NOTICE_PACKET_ID)
    /// </summary>
    public class EventNoticePacket : IWRFPacket
    {
        private Int32 start_of_sweep;
        private Int32 end_of_sweep;
        private Int32 start_of_volume;
        private Int32 end_of_volume;
        private Int32 scan_mode;
        private Int32 follow_mode;
        private Int32 volume_num;
        private Int32 sweep_num;
        private EventCause cause;
        private float current_fixed_angle;
        private Int32[] unused; // unused[8];

        public EventNoticePacket(BinaryReader br) : base(br)
        {
            start_of_sweep = br.ReadInt32();
            end_of_sweep = br.ReadInt32();
            start_of_volume = br.ReadInt32();
            end_of_volume = br.ReadInt32();
            scan_mode = br.ReadInt32();
            follow_mode = br.ReadInt32();
            volume_num = br.ReadInt32();
            sweep_num = br.ReadInt32();
            // The cast keeps undefined cause numbers as they are.
            cause = (EventCause)br.ReadInt32();
            current_fixed_angle = br.ReadSingle();
            unused = new Int32[8];
            for (int i = 0; i < unused.Length; i++)
            {
                unused[i] = br.ReadInt32();
            }
        }
    }

    /// <summary>
    /// IWRF phase sample (type IWRF_PHASE_CODE_PACKET_ID)
    /// </summary>
    public class PhaseSample
    {
        /// <summary>
        /// One H/V phase pair, set only through the constructor.
        /// </summary>
        private float phase_deg_h;
        private float phase_deg_v;

        public PhaseSample(float h, float v)
        {
            phase_deg_h = h;
            phase_deg_v = v;
        }
    }

    /// <summary>
    /// IWRF phase code packet (type IWRF_PHASE_CODE_PACKET_ID)
    /// </summary>
    public class PhaseCodePacket : IWRFPacket
    {
        

        private Int32 seq_length;           // sequence length
        private Int32 spare;                // spare

        PhaseSample[] phase; // phase[512]
        private float[] unused;// unused[8]

        public PhaseCodePacket(BinaryReader br) : base(br)
        {
            seq_length = br.ReadInt32();
            spare = br.ReadInt32();
            // The array is sized from IWRF_MAX_PHASE_SEQ_LEN, not seq_length, so every slot is
            // read and the record length stays fixed.
            phase = new PhaseSample[IWRF_MAX_PHASE_SEQ_LEN];
            for(int i = 0; i < phase.Length;i++)
            {
                // C# evaluates arguments left to right, so the first float of each pair becomes
                // the H phase and the second the V phase.
                phase[i] = new PhaseSample(br.ReadSingle(), br.ReadSingle());
            }
            unused = new float[8];
            for (int i = 0; i < unused.Length; i++)
            {
                unused[i] = br.ReadSingle();
            }

        }

    }

    /// <summary>
    /// IWRF transmit info packet (type IWRF_TRANSMIT_INFO_PACKET_ID)
    /// </summary>
    public class TransmitInfoPacket : IWRFPacket
    {
        

        private Int32 xmit_0_enabled;                // transmitter 0 enable
        private Int32 xmit_1_enabled;                // transmitter 1 enable
        private TransmitReceiveMode xmit_rcv_mode;
        private PolarizationMode pol_mode;
        private TransmitPhaseMode xmit_phase_mode;
        private PRFMode prf_mode;
        private PulseType pulse_type;
        private float prt_usec;                      // pulse repetition time in
        private float prt2_usec;                     // second PRT in usec
        private float[] unused; // unused[9]

        public TransmitInfoPacket(BinaryReader br) : base(br)
        {
            xmit_0_enabled = br.ReadInt32();
            xmit_1_enabled = br.ReadInt32();
            xmit_rcv_mode = (TransmitReceiveMode)br.ReadInt32();
            pol_mode = (PolarizationMode)br.ReadInt32();
            xmit_phase_mode = (TransmitPhaseMode)br.ReadInt32();
            prf_mode = (PRFMode)br.ReadInt32();
            pulse_type = (PulseType)br.ReadInt32();
            prt_usec = br.ReadSingle();
            prt2_usec = br.ReadSingle();
            unused = new float[9];
            for (int i = 0; i < unused.Length;i++)
            {
                unused[i] = br.ReadSingle();
            }
        }

    }

    /// <summary>
    /// IWRF pulse packet (type IWRF_PULSE_PACKET_ID)
    /// </summary>
    public class PulsePacket : IWRFPacket
    {
        public BurstHeaderPacket PulseData;
        /// <summary>
        /// Pulse header fields, then n_channels arrays of n_gates + n_gates_burst samples each.
        /// </summary>
        private Int64 pulse_seq_num;        // sequence number for this pulse
        private Int32 scan_mode;            // scan mode (see IWRF Defs)
        private Int32 follow_mode;          // scan target mode (see IWRF Defs)
        private Int32 volume_num;           // volume number
        private Int32 sweep_num;            // sweep number
        public float fixed_el;             // target fixed elevation
        public float fixed_az;             // target fixed azimuth
        public float elevation;            // antenna elevation angle in degrees
        public float azimuth;              // antenna azimuth angle in degrees
        public float prt;                  // pulse repetition time (sec)
        public float prt_next;             // next prt in dual prt (sec)
        private float pulse_width_us;
        public Int32 n_gates;               // number of range gates
        private Int32 n_channels;           // number of IQ / DATA channels

        private IQEncoding iq_encoding;          // See types and defs

        private Int32 hv_flag;              // defined only for simultaneous modes
        private Int32 antenna_transition;   // set behind the scenes by the radar
        private Int32 phase_cohered;        // set behind the scenes by the radar
        private Int32 status;               // tells what to do with data

        private Int32 n_data; // actual length of data, counting only one channel (I or Q)
        private Int32[] iq_offset; // iq_offset[4]

        private float[] burst_mag; // burst_mag[4]
        private float[] burst_arg; // burst_arg[4]
        private float[] burst_arg_diff; // burst_arg_diff[4]
        private float scale; // scale to convert ADC data to output type 
        private float offset; // offset to convert ADC data to output type
        private Int32 n_gates_burst; // n_gates for burst pulse (DDS)
        private float start_range_m; // start range in meters
        private float gate_spacing_m; // gate spacing in meters
        private Int32 event_flags;
        private Int32 txrx_state;
        private Int32[] unused; // unused[6]

        public IQSample[][] IQData;

        public PulsePacket(BinaryReader br) : base(br)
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
            iq_encoding = (IQEncoding)br.ReadInt32();
            hv_flag = br.ReadInt32();
            antenna_transition = br.ReadInt32();
            phase_cohered = br.ReadInt32();
            status = br.ReadInt32();
            n_data = br.ReadInt32();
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
            for(int i = 0; i < burst_arg.Length;i++)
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
            // packed ADC's of the i and q data.
            // data format: ival, qval, repeating
            // n_channels = 2 for alt hv or sim hv
            // n_channels = 4 for sim hv
            // n_channels = 1 only in singlepols
            // order: ch-0, ch-1, ch-2, ch-3
            // ADC's are signed if the sign_values flag is set (2's complement)
            // for 12-bit ADCs, there are 4 0's at the end (LSB part) of the value

            // every encoding takes at least four bytes per gate
            long gatesPerChannel = (long)n_gates + n_gates_burst;
            // The product is taken in long so that a large channel count times a large gate count
            // cannot wrap around int and pass the test. Example: a Length of 65,544 allows at most
            // 16,386 channel-gates, so 2 channels of 8,193 gates fit and 2 channels of 8,194 are
            // rejected. When n_channels is 0, the gate counts are not bounded by this test, but no
            // gate array is built either.
            if (n_channels < 0 || n_gates < 0 || n_gates_burst < 0
                || n_channels * gatesPerChannel > this.Length / 4)
            {
                throw new InvalidDataException("Pulse channel and gate counts do not fit the packet length");
            }

            // Samples are read in sequence straight after the header. iq_offset and n_data are
            // stored but do not move the reader.
            IQData = new IQSample[n_channels][];
            // Channel is the outer loop, so the stream must hold all gates of one channel before
            // any gate of the next.
            for (int channelIndex = 0; channelIndex < n_channels; channelIndex++)
            {
                // Once the test has passed with at least one channel, each count is at most
                // Length/4, so this int sum cannot overflow. Each channel array holds n_gates +
                // n_gates_burst samples read back to back.
                IQData[channelIndex] = new IQSample[n_gates + n_gates_burst];
                for (int gateIndex = 0; gateIndex < IQData[channelIndex].Length; gateIndex++)
                {
                    float I; // in phase segment of IQ data
                    float Q; // quadrature segment of IQ data
                    switch (iq_encoding)
                    {
                        case IQEncoding.IWRF_IQ_ENCODING_FL32:
                            I = br.ReadSingle();
                            Q = br.ReadSingle();
                            break;
                        case IQEncoding.IWRF_IQ_ENCODING_SCALED_SI16:
                            // Value = raw*scale + offset, using this packet's own scale and offset
                            // as read above.
                            I = br.ReadInt16() * scale + offset;
                            Q = br.ReadInt16()* scale + offset;
                            break;
                        case IQEncoding.IWRF_IQ_ENCODING_SCALED_SI32:
                            I = br.ReadInt32() * scale + offset;
                            Q = br.ReadInt32()* scale + offset;
                            break;
                        case IQEncoding.IWRF_IQ_ENCODING_DBM_PHASE_SI16:
                            I = br.ReadInt16() * scale + offset;
                            Q = br.ReadInt16()* 360.0f/65536f;
                            break;
                        case IQEncoding.IWRF_IQ_ENCODING_NOT_SET:
                        case IQEncoding.IWRF_IQ_ENCODING_SIGMET_FL16:
                        case IQEncoding.IWRF_IQ_ENCODING_LAST:
                        default:
                            // Any other encoding throws, including a number with no named member
                            // that the cast let through. The reader is then left partway into the
                            // samples, and no packet object results.
                            throw new NotSupportedException();
                    }
                    IQData[channelIndex][gateIndex] = new IQSample(I, Q);
                    // Every gate of the pulse carries the same PRT, in seconds, as read from this
                    // packet's header.
                    IQData[channelIndex][gateIndex].PRTSecs = prt;
                }
            }
        }
    }
    #endregion

    #region Derived classes



    /// <summary>
    /// IQ Sample
    /// </summary>
    public class IQSample
    {
        /// <summary>
        /// Pulse-to-Pulse time (seconds)
        /// </summary>
        public double PRTSecs;

        /// <summary>
        /// In-phase component
        /// </summary>
        public float I;

        /// <summary>
        /// Quadrature component
        /// </summary>
        public float Q;

        /// <summary>
        /// Amplitude of signal
        /// </summary>
        public double A;

        /// <summary>
        /// Phase angle of signal
        /// </summary>
        public double P;

        public IQSample(float _I, float _Q)
        {
            I = _I;
            Q = _Q;
            // I * I + Q * Q is computed in float and widened only for Sqrt. Example: I=3, Q=4
            // gives A=5.
            A = Math.Sqrt(I * I + Q * Q);
            // Math.Atan2 returns radians in (-π, π] by the signs of both parts: I=1,Q=1 gives π/4
            // and I=-1,Q=-1 gives -3π/4. With I=0 P is ±π/2, and with I=0 and Q=0 it is 0.
            P = Math.Atan2(Q, I);
        }

        public IQSample(double _I, double _Q)
        {
            I = (float)_I;
            Q = (float)_Q;
            A = Math.Sqrt(I * I + Q * Q);
            P = Math.Atan2(Q, I);
        }

        /// <summary>
        /// Complex product (a+bi)(c+di) = (ac−bd) + (ad+bc)i. For example, (1+2i)(3+4i) = −5+10i.
        /// Neither operand is changed. The result is a new sample whose PRTSecs is 0, because no
        /// constructor sets it.
        /// </summary>
        public IQSample MultiplyBy(IQSample B)
        {
            // Multiply the complex numbers
            IQSample A = this;
            double real = (A.I * B.I) - (A.Q * B.Q);
            double imag = (A.I * B.Q) + (A.Q * B.I);

            return new IQSample(real, imag);
        }
    }

    

    public class UnknownPacket: IWRFPacket
    {
        byte[] Contents;
        public UnknownPacket(BinaryReader br):base(br)
        {
            // Rewinds to Position, so Contents holds Length bytes from there, including whatever
            // the base constructor already consumed. Setting Position needs a seekable stream and
            // throws NotSupportedException otherwise.
            br.BaseStream.Position = this.Position;
            // If the stream ends first, ReadBytes returns a shorter array rather than throwing.
            Contents = br.ReadBytes(this.Length);
        }
    }

    public class MomentsFieldHeaderPacket :IWRFPacket
    {
        private string name; // Moments field name, never change the name unless the type of field changes
        private string long_name; // More descriptive name
        private string standard_name; // netCDF CF-compliant standard name
        private string units; // netCDF CF-compliant units
        private string threshold_field_name; // Apply threshold on the named field instead of this one
        private Int32 encoding; // four byte floats, also could be two byte integers or one byte integers
        private Int32 byte_width; // two or one bytes per sample, depending on encoding
        private float scale; // scale factor to convert code to value
        private float offset; // offset to convert code to value
        private float sampling_ratio; // 1.0 = every gate processed, 2.0 = every other gate processed, etc
        private float threshold_value; // applied on the threshold_field
        private Int32 n_samples; // numer of range gates
        private float nyquist_mps; // for velocity fields, or 0.0
        private Int32[] unused; // unused[22]

        public MomentsFieldHeaderPacket(BinaryReader br) : base(br)
        {
            // Fixed text widths of 32, 128, 128, 16 and 32 characters, read in that order before
            // any numeric field.
            name = new string(br.ReadChars(IWRF_MAX_MOMENTS_FIELD_NAME));
            long_name = new string(br.ReadChars(IWRF_MAX_MOMENTS_FIELD_NAME_LONG));
            standard_name = new string(br.ReadChars(IWRF_MAX_MOMENTS_FIELD_NAME_STANDARD));
            units = new string(br.ReadChars(IWRF_MAX_MOMENTS_FIELD_UNITS));
            threshold_field_name = new string(br.ReadChars(IWRF_MAX_MOMENTS_FIELD_NAME));
            encoding = br.ReadInt32();
            byte_width = br.ReadInt32();
            scale = br.ReadSingle();
            offset = br.ReadSingle();
            sampling_ratio = br.ReadSingle();
            threshold_value = br.ReadSingle();
            n_samples = br.ReadInt32();
            nyquist_mps = br.ReadSingle();
            unused = new Int32[22];
            for (int i = 0; i < unused.Length;i++)
            {
                unused[i] = br.ReadInt32();
            }

        }
    }
    #endregion
}
