/*
 * Decodes radar time-series packets received over TCP and keeps a running snapshot of the latest
 * radar, platform and status values. One Receive_IWRF_TCP thread per host index splits raw bytes
 * into whole packets using their 8-byte type/length header. Each packet is queued on a shared
 * concurrent queue, tagged with its host index. A single Route_IWRF_Packets thread drains that
 * queue, reads selected fields at fixed byte offsets into the public static RPG_last_* fields, and
 * hands burst and solar results to Interface. RPGStatus copies those statics into one object and
 * derives rates, range and Nyquist. Start with BeginSingle or BeginDual and stop with End.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Runtime.CompilerServices;

using System.Xml;
using System.Text;

using System.IO;
using System.Net;
using System.Net.Sockets;

using System.Threading;

namespace GURU.Core.Data.IQ
{
	public class MomentsRayHeaderPacket : IWRFPacket
	{
		private int volume_num;
		private int sweep_num;
		private int scan_mode;
		private int follow_mode;
		private int prf_mode;
		private int polarization_mode;
		private float elevation;
		private float azimuth;
		private float fixed_angle;
		private float target_scan_rate;
		private float true_scan_rate;
		private int is_indexed;
		private float angle_res;
		private int antenna_transition;
		private float prt;
		private float prt_ratio;
		private float pulse_width_us;
		private int n_samples;
		private int n_fields;
		private int n_gates;
		private float start_range_m;
		private float gate_spacing_m;
		private float nyquist_mps;
		private float unambig_range_km;
		private float meas_xmit_power_dbm_h;
		private float meas_xmit_power_dbm_v;
		private int event_flags;
		private int[] unused;

		/// <summary>
		/// Reads every field in declaration order, little-endian as BinaryReader always reads, so
		/// reordering or removing a line shifts every later value.
		/// </summary>
		public MomentsRayHeaderPacket(BinaryReader br) : base(br)
		{
			volume_num = br.ReadInt32();  // DD 32
			sweep_num = br.ReadInt32();  // DD 32
			scan_mode = br.ReadInt32();  // DD 32
			follow_mode = br.ReadInt32();  // DD 32
			prf_mode = br.ReadInt32();  // DD 32
			polarization_mode = br.ReadInt32();  // DD 32
			elevation = br.ReadSingle();
			azimuth = br.ReadSingle();
			fixed_angle = br.ReadSingle();
			target_scan_rate = br.ReadSingle();
			true_scan_rate = br.ReadSingle();
			is_indexed = br.ReadInt32();  // DD 32
			angle_res = br.ReadSingle();
			antenna_transition = br.ReadInt32();  // DD 32
			prt = br.ReadSingle();
			prt_ratio = br.ReadSingle();
			pulse_width_us = br.ReadSingle();
			n_samples = br.ReadInt32();  // DD 32
			n_fields = br.ReadInt32();  // DD 32
			n_gates = br.ReadInt32();  // DD 32
			start_range_m = br.ReadSingle();
			gate_spacing_m = br.ReadSingle();
			nyquist_mps = br.ReadSingle();
			unambig_range_km = br.ReadSingle();
			meas_xmit_power_dbm_h = br.ReadSingle();
			meas_xmit_power_dbm_v = br.ReadSingle();
			event_flags = br.ReadInt32();  // DD 32
			// Twenty-three reserved integers are read only to move the reader past them; with the
			// 12 named integers and 15 floats the payload totals 200 bytes.
			unused = new int[23]; // DD 32
			for(int i=0; i<unused.Length; i++)
				unused[i] = br.ReadInt32();
		}
	}
	public class MomentsFieldIndexPacket : IWRFPacket
	{
		private string field_name;
		private int id;  // DD 32
		private int offset;  // DD 32
		private int len;  // DD 32
		private int[] spare;  // DD 32

		public MomentsFieldIndexPacket(BinaryReader br) : base(br)
		{
            // ReadChars takes IWRF_MAX_MOMENTS_FIELD_NAME characters in the reader's encoding and
            // the string is not trimmed, so any fill characters in the fixed slot stay in
            // field_name; a multi-byte encoding can consume more bytes than characters.
            field_name = new string(br.ReadChars(IWRF_MAX_MOMENTS_FIELD_NAME));
			id = br.ReadInt32();
			offset = br.ReadInt32();
			len = br.ReadInt32();
			spare = new int[5];
			for(int i=0; i<spare.Length; i++)
				spare[i] = br.ReadInt32();
		}
	}
	public class PlatformGeoreferencePacket : IWRFPacket
	{
		private float spare1;
		private float spare2;
		private float altitude_msl_km;
		private float altitude_agl_km;
		private float ew_velocity_mps;
		private float ns_velocity_mps;
		private float vert_velocity_mps;
		private float heading_deg;
		private float roll_deg;
		private float pitch_deg;
		private float drift_angle_deg;
		private float rotation_angle_deg;
		private float tilt_deg;
		private float ew_horiz_wind_mps;
		private float ns_horiz_wind_mps;
		private float vert_wind_mps;
		private float heading_rate_dps;
		private float pitch_rate_dps;
		private float drive_angle_1_deg;
		private float drive_angle_2_deg;
		/// <summary>
		/// The two doubles come after twenty floats, making longitude the 21st value and latitude
		/// the 22nd; with the trailing floats the payload is 46 floats plus 2 doubles, 200 bytes.
		/// </summary>
		private double longitude;
		private double latitude;
		private float track_deg;
		private float roll_rate_dps;
		private float[] unused;

		public PlatformGeoreferencePacket(BinaryReader br) : base(br)
		{
			spare1 = br.ReadSingle();
			spare2 = br.ReadSingle();
			altitude_msl_km = br.ReadSingle();
			altitude_agl_km = br.ReadSingle();
			ew_velocity_mps = br.ReadSingle();
			ns_velocity_mps = br.ReadSingle();
			vert_velocity_mps = br.ReadSingle();
			heading_deg = br.ReadSingle();
			roll_deg = br.ReadSingle();
			pitch_deg = br.ReadSingle();
			drift_angle_deg = br.ReadSingle();
			rotation_angle_deg = br.ReadSingle();
			tilt_deg = br.ReadSingle();
			ew_horiz_wind_mps = br.ReadSingle();
			ns_horiz_wind_mps = br.ReadSingle();
			vert_wind_mps = br.ReadSingle();
			heading_rate_dps = br.ReadSingle();
			pitch_rate_dps = br.ReadSingle();
			drive_angle_1_deg = br.ReadSingle();
			drive_angle_2_deg = br.ReadSingle();
			longitude = br.ReadDouble();
			latitude = br.ReadDouble();
			track_deg = br.ReadSingle();
			roll_rate_dps = br.ReadSingle();
			// Twenty-four reserved floats are consumed so the reader ends aligned with whatever
			// follows this packet.
			unused = new float[24]; // DD 32
			for(int i=0; i<unused.Length; i++)
				unused[i] = br.ReadSingle();
		}
	}
	public class GeoreferenceCorrectionPacket : IWRFPacket
	{
		private float azimuth_corr_deg;
		private float elevation_corr_deg;
		private float range_delay_corr_mps;
		private float longitude_corr_deg;
		private float latitude_corr_deg;
		private float pressure_alt_corr_km;
		private float radar_alt_corr_km;
		private float ew_gndspd_corr_mps;
		private float ns_gndspd_corr_mps;
		private float vert_vel_corr_mps;
		private float heading_corr_deg;
		private float roll_corr_deg;
		private float pitch_corr_deg;
		private float drift_corr_deg;
		private float rot_angle_corr_deg;
		private float tilt_corr_deg;
		private float[] unused;

		public GeoreferenceCorrectionPacket(BinaryReader br) : base(br)
		{
			azimuth_corr_deg = br.ReadSingle();
			elevation_corr_deg = br.ReadSingle();
			range_delay_corr_mps = br.ReadSingle();
			longitude_corr_deg = br.ReadSingle();
			latitude_corr_deg = br.ReadSingle();
			pressure_alt_corr_km = br.ReadSingle();
			radar_alt_corr_km = br.ReadSingle();
			ew_gndspd_corr_mps = br.ReadSingle();
			ns_gndspd_corr_mps = br.ReadSingle();
			vert_vel_corr_mps = br.ReadSingle();
			heading_corr_deg = br.ReadSingle();
			roll_corr_deg = br.ReadSingle();
			pitch_corr_deg = br.ReadSingle();
			drift_corr_deg = br.ReadSingle();
			rot_angle_corr_deg = br.ReadSingle();
			tilt_corr_deg = br.ReadSingle();
			// Sixteen correction floats plus these 34 reserved floats make 50 values, 200 bytes in
			// all.
			unused = new float[34]; // DD 32
			for(int i=0; i<unused.Length; i++)
				unused[i] = br.ReadSingle();
		}
	}
    // This is the RPG TCP reader that uses mutlithreading to receive, assemble packets, and pass them on for processing.
    // Notes about variables that are first __single-threaded__ or __post-processing__.
    // This means that with every packet read, any of these variables can potentially be changed, therefore, you can use these variables if
    // the single threaded receiver is used, or you are in the post-processing environment.  
    // In general for the IQ processing you'll use the packet data.
    public class RPGStatus
	{
		/// <summary>
		/// True while at least one receiver thread runs; when false the constructor returns early
		/// and every other field keeps its default, so NegativeInfinity marks values never filled.
		/// </summary>
		public bool TCP_connected;
		/// <summary>
		/// Packets and bytes per second since the previous RPGStatus was built; see the constructor
		/// for how the sampling window moves.
		/// </summary>
		public long PacketRate;
		public long Bitrate;
		public long Pulse_Sequence;
		public float LastAzimuth;
		public float LastElevation;
		public int LastScan;
		public float LastPulseWidth;
		public int LastPRFMode = 0;

		/// <summary>
		/// Held in seconds after the constructor scales the stored values.
		/// </summary>
		public float LastPRT1 = float.NegativeInfinity;
		public float LastPRT2 = float.NegativeInfinity;
		public float LastRTFG;
		public float LastGateSize;
		public int LastNGates;
		public float LastFrequencyGHz_0;
		public float LastFrequencyGHz_1;
		public float LastRange = float.NegativeInfinity;
		public float LastNyquist = float.NegativeInfinity;
		public double LastLatitude = double.NegativeInfinity;
		public double LastLongitude = double.NegativeInfinity;
		public float LastAltitudeMSL = float.NegativeInfinity;
		public float LastAltitudeAGL = float.NegativeInfinity;
		public string LastStatusTime = "";
		public DateTime LastPacketTime = DateTime.MinValue;

		/// <summary>
		/// Overwritten only while RPG_solar_observation is set; otherwise they stay
		/// NegativeInfinity.
		/// </summary>
		public double SolarPeak0 = double.NegativeInfinity;
		public double SolarPeak1 = double.NegativeInfinity;

		/// <summary>
		/// Copies the RPG statics without taking RPG_lock while the router thread keeps writing
		/// them, and advances the shared rate-sampling baseline as a side effect.
		/// </summary>
		public RPGStatus()
		{
			TCP_connected = RPG.GetRPGTCPStatus();

			if (!TCP_connected)
				return;

			// Rates divide counter growth by seconds since the last sample: 5,000,000 more bytes
			// over 2 seconds gives 2,500,000. The first call measures from RPG_last_io_sample 0,
			// DateTime tick zero, so it reports close to zero.
			long Bitrate_ = (long)((RPG.RPG_bytes_received - RPG.RPG_bytes_sampled) / (new TimeSpan(DateTime.UtcNow.Ticks - RPG.RPG_last_io_sample).TotalSeconds));
			long PacketRate_ = (long)((RPG.RPG_packets_received - RPG.RPG_packets_sampled) / (new TimeSpan(DateTime.UtcNow.Ticks - RPG.RPG_last_io_sample).TotalSeconds));
			// Resetting the baseline here means each RPGStatus measures only the interval since
			// the previous one, so two calls in quick succession give a short, noisy window.
			RPG.RPG_bytes_sampled = RPG.RPG_bytes_received;
			RPG.RPG_packets_sampled = RPG.RPG_packets_received;
			RPG.RPG_last_io_sample = DateTime.UtcNow.Ticks;

			LastPacketTime = RPG.RPG_last_packet_time;

			PacketRate = PacketRate_;
			Bitrate = Bitrate_;
			Pulse_Sequence = RPG.RPG_last_burst_seqn;
			LastAzimuth = RPG.RPG_last_az;
			LastElevation = RPG.RPG_last_el;
			LastScan = RPG.RPG_last_scan;
			LastPulseWidth = RPG.RPG_last_pulse_width;
			LastPRFMode = RPG.RPG_last_prf_mode;
			// Stored PRTs are multiplied by 1e-6, so a stored 1000 becomes 0.001 seconds.
			LastPRT1 = (float)RPG.RPG_last_prt1 * 1e-6f;
			LastPRT2 = (float)RPG.RPG_last_prt2 * 1e-6f;
			LastRTFG = RPG.RPG_last_rtfg;
			LastGateSize = RPG.RPG_last_gate_size;
			LastNGates = RPG.RPG_last_ngates;
			LastFrequencyGHz_0 = RPG.RPG_last_freq_ghz_0;
			LastFrequencyGHz_1 = RPG.RPG_last_freq_ghz_1;
			LastStatusTime = RPG.RPG_last_status_time;
			LastLatitude = RPG.RPG_last_latitude;
			LastLongitude = RPG.RPG_last_longitude;
			LastAltitudeMSL = RPG.RPG_last_alt_msl;
			LastAltitudeAGL = RPG.RPG_last_alt_agl;
			if (RPG.RPG_solar_observation)
			{
				SolarPeak0 = RPG.RPG_solar_peak_0;
				SolarPeak1 = RPG.RPG_solar_peak_1;
			}

			// A positive second PRT selects the dual-PRT branch. Example: PRT1 0.001 s and PRT2
			// 0.00125 s differ by 0.00025 s; range uses the shorter PRT, 3e8 * 0.001 / 2 =
			// 150,000, and a frequency value of 3e9 gives a Nyquist of 0.1 / (4 * 0.00025) = 100.
			if (LastPRT2 > 0)
			{
				float ddprt = LastPRT1 > LastPRT2 ? LastPRT1 - LastPRT2 : LastPRT2 - LastPRT1;
				LastRange = 300000000.0f * (float)(LastPRT1 > LastPRT2 ? LastPRT2 : LastPRT1) / 2.0f;
				LastNyquist = 300000000.0f / LastFrequencyGHz_0 / (4 * ddprt);
			}
			else
			{
				// Single PRT of 0.001 s with frequency 3e9 gives range 150,000 and Nyquist 0.1 /
				// 0.004 = 25. In float arithmetic a zero PRT yields infinity instead of throwing,
				// and an unset NegativeInfinity frequency gives a Nyquist of zero.
				LastRange = 300000000.0f * (float)(LastPRT1) / 2.0f;
				LastNyquist = 300000000.0f / LastFrequencyGHz_0 / (4 * LastPRT1);
			}
		}
	}
    /// <summary>
    /// Process-wide state shared by the receiver and router threads; the running and stop flags
    /// change under RPG_lock, while the RPG_last_* fields and packet counters are written by the
    /// router alone.
    /// </summary>
    public static class RPG
    {
        /// <summary>
        /// RPG_lock guards the running and stop flags so starting, stopping and thread exit do not
        /// interleave.
        /// </summary>
        private static object RPG_lock = new object();
        private static object TCP_lock = new object();
        /// <summary>
        /// Each receive stream wraps a fixed array of this size, so a MemoryStream write past its
        /// end throws instead of growing; the receiver swaps streams before reaching that point.
        /// </summary>
        const int BufferSize = 50000000; // at 10 MBps, this is a 5 second store

        /// <summary>
        /// Per-host receiver flags; RPG_tcp_rx_running is recomputed as their OR whenever either
        /// one changes.
        /// </summary>
        private static bool RPG_tcp_rx_running = false;
        private static bool RPG_tcp_rx0_running = false;
        private static bool RPG_tcp_rx1_running = false;
        private static bool RPG_router_running = false;
        private static bool RPG_raygen_running = false;
        // Stop flags are what walk a stop signal up through the processor.
        private static bool RPG_stop = false;
        /// <summary>
        /// Each worker loop polls its own stop flag; End sets all of them, and each thread clears
        /// its own flag when it starts.
        /// </summary>
        private static bool RPG_tcp_rx_stop = false;
        private static bool RPG_router_stop = false;
        private static bool RPG_raygen_stop = false;

        // variables below are updated during single-threaded processing or post-processing. Derived using the IO buffer information
        // first a bunch of utility information
        public static bool RPG_solar_observation = false;
        public static long RPG_last_burst_seqn = 0;
        /// <summary>
        /// Counted by the router per dequeued packet rather than per socket read, so they measure
        /// framed packet bytes.
        /// </summary>
        public static long RPG_packets_received = 0;
        public static long RPG_bytes_received = 0;
        /// <summary>
        /// DateTime ticks of the last rate sample, with matching counter baselines below; only
        /// RPGStatus updates them.
        /// </summary>
        public static long RPG_last_io_sample = 0;
        public static long RPG_bytes_sampled = 0;
        public static long RPG_packets_sampled = 0;
        // then radar packet info
        public static float RPG_last_az = 0f;
        public static float RPG_last_el = 0f;
        public static int RPG_last_scan = 0;
        public static float RPG_last_pulse_width = 0f;
        public static int RPG_last_prf_mode = 0;
        public static float RPG_last_prt1 = 0f;
        public static float RPG_last_prt2 = 0f;
        public static float RPG_last_rtfg = 0f;
        public static float RPG_last_gate_size = 0f;
        public static int RPG_last_ngates = 0;
        /// <summary>
        /// Filled from the status XML RfFreqHz value for host index 0 or 1; NegativeInfinity until
        /// a status packet parses.
        /// </summary>
        public static float RPG_last_freq_ghz_0 = float.NegativeInfinity;
        public static float RPG_last_freq_ghz_1 = float.NegativeInfinity;
        // from Status XML
        public static string RPG_last_status_time = "";
        // from georeference
        public static double RPG_last_latitude = -9999.0;
        /// <summary>
        /// -9999 means no georeference packet has been seen yet; altitudes are stored in metres
        /// after the router scales kilometre fields by 1000.
        /// </summary>
        public static double RPG_last_longitude = -9999.0;
        public static float RPG_last_alt_msl = -9999f;
        public static float RPG_last_alt_agl = -9999f;
		public static DateTime RPG_last_packet_time = DateTime.MinValue;
		// from solar measurements
		public static double RPG_solar_peak_0 = double.NegativeInfinity;
		public static double RPG_solar_peak_1 = double.NegativeInfinity;


		// list of all potentially valid packets
		static int[] ValidPackets = { 2004287489,
										2004287490,
										2004287491,
										2004287492,
										2004287493,
										2004287494,
										2004287495,
										2004287496,
										2004287497,
										2004287498,
										2004287499,
										2004287500,
										2004287501,
										2004287502,
										2004287503,
										2004287504,
										2004287505,
										2004287506,
										2004287507,
										2004287600,
										2004287601,
										2004287745,
										2004287746,
										2004287747,
										2004287761,
										2004287762 };

		/// <summary>
		/// Pool of three-slot queue entries holding packet type, packet bytes and host index; the
		/// router clears and returns each entry, and the receiver takes one before allocating a new
		/// one, so entries are reused across packets.
		/// </summary>
		static ConcurrentBag<System.Runtime.CompilerServices.StrongBox<object[]>> Recycling = new ConcurrentBag<System.Runtime.CompilerServices.StrongBox<object[]> >();
        /// <summary>
        /// Unbounded FIFO from all receiver threads to the one router; packets from both hosts
        /// interleave in arrival order.
        /// </summary>
        static ConcurrentQueue<System.Runtime.CompilerServices.StrongBox<object[]> > PacketQueue = new ConcurrentQueue<System.Runtime.CompilerServices.StrongBox<object[]>>();



        /// <summary>
        /// Returns without starting anything if any worker is still running; otherwise clears the
        /// stop flags and queues one receiver for host index 0 plus the router. Formats other than
        /// IWRF_TS start nothing.
        /// </summary>
        public static void BeginSingle(IPEndPoint Host, TimeSeriesFormat Format)
        {
            lock (RPG_lock)
            {
                if (GetRPGThreadStatus())
                    return;

                RPG_stop = false;
                RPG_tcp_rx_stop = false;
                RPG_router_stop = false;
                RPG_raygen_stop = false;
            }

            if (Format == TimeSeriesFormat.IWRF_TS)
            {
                // The receiver expects its host index and endpoint as a two-element object array;
                // the router never reads its state argument, so passing Host there has no effect.
                ThreadPool.QueueUserWorkItem(new WaitCallback(Receive_IWRF_TCP), new object[] { 0, Host });
                ThreadPool.QueueUserWorkItem(new WaitCallback(Route_IWRF_Packets), Host);
            }
        }
        /// <summary>
        /// Same as BeginSingle but with receivers for host indexes 0 and 1; Hosts must hold at
        /// least two endpoints or indexing throws.
        /// </summary>
        public static void BeginDual(IPEndPoint[] Hosts, TimeSeriesFormat Format)
        {
            lock (RPG_lock)
            {
                if (GetRPGThreadStatus())
                    return;

                RPG_stop = false;
                RPG_tcp_rx_stop = false;
                RPG_router_stop = false;
                RPG_raygen_stop = false;
            }

            if (Format == TimeSeriesFormat.IWRF_TS)
            {
                ThreadPool.QueueUserWorkItem(new WaitCallback(Receive_IWRF_TCP), new object[] { 0, Hosts[0] });
                ThreadPool.QueueUserWorkItem(new WaitCallback(Receive_IWRF_TCP), new object[] { 1, Hosts[1] });

                ThreadPool.QueueUserWorkItem(new WaitCallback(Route_IWRF_Packets), null);
            }
        }
        /// <summary>
        /// Only raises the stop flags; threads notice them at their next loop check, and a receiver
        /// blocked in Socket.Receive notices only once data arrives or the connection ends.
        /// </summary>
        public static void End()
        {
            lock (RPG_lock)
            {
                RPG_stop = true;
                RPG_tcp_rx_stop = true;
                RPG_router_stop = true;
                RPG_raygen_stop = true;
            }
        }
        /// <summary>
        /// True while any receiver or the router runs; BeginSingle and BeginDual refuse to start
        /// while this holds.
        /// </summary>
        public static bool GetRPGThreadStatus()  // is this class doing work
        {
            return RPG_tcp_rx_running || RPG_router_running || RPG_raygen_running;
        }
        public static bool GetRPGTCPStatus()
		{
			return RPG_tcp_rx_running;
		}
		public static bool GetRPGRouterStatus()
		{
			return RPG_router_running;
		}
		/// <summary>
		/// Each call builds a new RPGStatus, which also moves the shared rate-sampling baseline.
		/// </summary>
		public static RPGStatus GetRPGStatus()
		{
			return new RPGStatus();
		}

        // this is the tcp receiver.  the logic sections here are important to minimize read / write / copy commands without sacrificing speed
        private static void Receive_IWRF_TCP( object StateInfo = null)
        {
            // StateInfo must be object[] { int host index, IPEndPoint }; any other shape throws
            // before the running flag is set.
            object[] Params = (object[])StateInfo;
            IPEndPoint Host = (IPEndPoint)Params[1];
            int HostIdx = (int)Params[0];

            // this clears any errant data prior to processing
            lock (RPG_lock)
            {
                // Only one receiver per host index may run; a duplicate start returns at once
                // without opening a socket.
                if (HostIdx == 0)
                {
                    if (RPG_tcp_rx0_running)
                        return;
                    RPG_tcp_rx0_running = true;
                }
                else
                {
                    if (RPG_tcp_rx1_running)
                        return;
                    RPG_tcp_rx1_running = true;
                }

                RPG_tcp_rx_running = RPG_tcp_rx0_running || RPG_tcp_rx1_running;
                RPG_tcp_rx_stop = false;
            }

            // pingpong buffers to avoid memory crashes
            MemoryStream[] PingPongStreams = new MemoryStream[2];
            // Two fixed 50,000,000-byte streams alternate: when the active one would overflow, the
            // remaining bytes move to the start of the other.
            PingPongStreams[0] = new MemoryStream(new byte[BufferSize]);
            PingPongStreams[1] = new MemoryStream(new byte[BufferSize]);

            byte[] buffer = new byte[8192];
            int PingPongIndex = 0;
            MemoryStream mstrm = PingPongStreams[PingPongIndex];
            mstrm.Position = 0;

            try
            {
                using Socket UDP_sock = new Socket(Host.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
                try
                {  
                    UDP_sock.Connect(Host);

                    // PosInBuffer is the first byte not yet framed into a packet and EndOfReadData
                    // is one past the last byte written; bytes between them are pending.
                    long PosInBuffer = mstrm.Position;
                    long EndOfReadData = mstrm.Position;

                    byte[] headerbuffer = new byte[8];
                    UInt32[] iris_packet_index = new UInt32[2];
                    // A header whose two words equal expected_sequence ends the byte-by-byte
                    // search at that offset.
                    UInt32[] expected_sequence = new UInt32[] { 0x2A2A2A2A, 0x7E7E7E7E };
					bool HeaderRejected = false;
					long idx = 0;
                    while (!RPG_tcp_rx_stop && UDP_sock.Connected)
                    {
                        try
                        {
                            mstrm.Position = EndOfReadData;
                            // A return of zero means the peer closed; the inner loop is then
                            // skipped and the check after it leaves the read loop.
                            int bytesraw = UDP_sock.Receive(buffer);
                            // to minimize mem copy use larger memory buffer to stay away from the end of the list, use pingpongering 
                            while (bytesraw > 0 && EndOfReadData + bytesraw < mstrm.Length && !RPG_tcp_rx_stop)
                            {
                                // The enclosing loop condition keeps writes inside the fixed
                                // buffer: with EndOfReadData at 49,995,000 and 8,192 new bytes the
                                // sum is 50,003,192, so the loop exits and the stream swap below
                                // runs instead.
                                if (bytesraw > 0)
                                {
                                    // so the trtick here is to avoid leaving the mstr.position at the end of the list because this will cause a memory copy
                                    // as well as avoiding going to another position because that triggers a memory copy.  With a long enough while loop we can 
                                    // minimize these memory moves.
                                    mstrm.Position = EndOfReadData;

                                    // load the memory stream directly from the tcp buffer
                                    mstrm.Write(buffer, 0, bytesraw);
                                    EndOfReadData = mstrm.Position;
                                }

                                // now we find a packet
                                mstrm.Position = PosInBuffer;
                                // A whole 8-byte header must be available: with EndOfReadData 100,
                                // scanning continues only while Position is at most 92.
                                while (mstrm.Position <= EndOfReadData - 8 && !RPG_tcp_rx_stop)
                                {
                                    // read the header
                                    mstrm.Read(headerbuffer, 0, headerbuffer.Length);
                                    // The first four bytes are the packet type and the next four
                                    // the total packet length including this header, decoded in
                                    // the machine's byte order by BitConverter.
                                    iris_packet_index[0] = BitConverter.ToUInt32(headerbuffer, 0);
                                    iris_packet_index[1] = BitConverter.ToUInt32(headerbuffer, 4);

                                    mstrm.Position -= 8;  // reset back to the right place to resume reading

                                    // The cast to int keeps the value because every accepted type
                                    // ID is below int.MaxValue; the type list is scanned linearly
                                    // for each candidate offset.
                                    HeaderRejected = ValidPackets.Contains((int)iris_packet_index[0]) ? false : true;
                                    // On an unknown type, slide one byte at a time until a listed
                                    // type appears, expected_sequence matches or the data runs
                                    // out; each probe reads 8 bytes and steps back so Position
                                    // stays on the candidate.
                                    while (mstrm.Position < EndOfReadData - 8 && HeaderRejected && !RPG_tcp_rx_stop)
                                    {
                                        mstrm.Position += 1;
                                        mstrm.Read(headerbuffer, 0, headerbuffer.Length);
                                        iris_packet_index[0] = BitConverter.ToUInt32(headerbuffer, 0);
                                        iris_packet_index[1] = BitConverter.ToUInt32(headerbuffer, 4);
                                        HeaderRejected = ValidPackets.Contains((int)iris_packet_index[0]) ? false : true;
                                        if (iris_packet_index.SequenceEqual(expected_sequence)) // its the next packet to test
                                            break;
                                        mstrm.Position -= 8;  // reset back to the right place to resume reading
                                        if (!HeaderRejected)  // found a valid packet header
                                            break;
                                    }
                                    PosInBuffer = mstrm.Position;
                                    int MsgType = (int)iris_packet_index[0];
                                    int MsgLen = (int)iris_packet_index[1];
                                    if (!HeaderRejected && MsgLen < headerbuffer.Length)  // shorter than its own header: no packet, skip a byte and rescan
                                    {
                                        mstrm.Position = PosInBuffer + 1;
                                        PosInBuffer = mstrm.Position;
                                        continue;
                                    }
                                    // idx is one past the packet's last byte. A packet that would
                                    // run past EndOfReadData stays unread so a later receive can
                                    // complete it: a header at 1,000 with MsgLen 5,000 and
                                    // EndOfReadData 4,000 waits for more data.
                                    idx = PosInBuffer + MsgLen;
                                    if (HeaderRejected || idx > mstrm.Length || idx > EndOfReadData || RPG_tcp_rx_stop)  // no packet id found, we hit the end of the buffer or ran out of data
                                        break;

                                    if (!HeaderRejected)  // the last packet is in bounds TCP buffer is loaded
                                    {
                                        // s the packet type is valid, so allow another read with the packet beginning marker
                                        byte[] PacketBytes = new byte[MsgLen];

                                        // PacketBytes holds the whole packet, header included, so
                                        // the router reads the timestamp and fields at offsets
                                        // from the packet start.
                                        mstrm.Read(PacketBytes, 0, MsgLen);  // load iris packet into data buffer of N in the write stream.
                                                                                                                         // having done the header test, a auccessful packet read and commit.
                                        StrongBox<object[]> item = null;
                                        if (!Recycling.TryTake(out item))
										{
                                            item = new StrongBox<object[]>(new object[3]);
                                        }

                                        // Slot order is type, bytes, host index; the router casts
                                        // them back in exactly that order.
                                        item.Value[0] = MsgType; item.Value[1] = PacketBytes; item.Value[2] = HostIdx;

                                        PacketQueue.Enqueue(item);

                                        PosInBuffer = mstrm.Position;
                                    }
                                }
                                // The next chunk is checked against the buffer end by the loop
                                // condition before it is written.
                                bytesraw = UDP_sock.Receive(buffer);
                            }
                            if (bytesraw == 0)  // the peer closed the connection
                                break;
                            //  if we are here it means they buffer is full, and we need to clear up memory
                            if (bytesraw > 0)  // data previously written needs to be sent to a new tcp buffer
                            {
                                // Swap index: 0 becomes 1 and 1 becomes 0.
                                int temppingpong = PingPongIndex * -1 + 1;
                                // read the data not processed from the old write to the new write buffer
                                long resid = EndOfReadData - mstrm.Position;
                                byte[] resids = new byte[resid];
                                mstrm.Read(resids, 0, (int)resid);
                                mstrm = PingPongStreams[temppingpong];
                                PingPongIndex = temppingpong;
                                mstrm.Position = 0;
                                mstrm.Write(resids, 0, (int)resid);
                                mstrm.Write(buffer, 0, bytesraw);
                                resids = null;
                                EndOfReadData = mstrm.Position;
                                PosInBuffer = 0;
                            }
                        }
                        catch
                        {
                        }
                    }

                    // Reached when a stop flag is raised, the socket reports disconnected or the
                    // peer closes.
                    UDP_sock.Shutdown(SocketShutdown.Both);
                    UDP_sock.Close();
                }
                catch (Exception exc)  // self calling loops need to end gracefully
                {
                    // Connection or socket errors end this receiver after logging; the running
                    // flags below are still cleared.
                    Interface.Print("iq-i", exc.Message);
                }
            }
            catch (Exception exc)
            {
                Interface.Print("iq-o", exc.Message);
            }

            // leaving recursive loop to end the tcp reader clean up the tcp streams to start fresh
            lock (RPG_lock)
            {
                // Clearing the per-host flag lets a later Begin start this host again.
                if (HostIdx == 0)
                    RPG_tcp_rx0_running = false;  // we left this thread, and need to allow restart
                else
                    RPG_tcp_rx1_running = false;  // we left this thread, and need to allow restart
                RPG_tcp_rx_running = RPG_tcp_rx0_running || RPG_tcp_rx1_running;
            }
        }
        /// <summary>
        /// Single consumer of PacketQueue: drains every queued entry, then sleeps 1 ms before
        /// polling again. It updates the RPG_last_* statics and counters and forwards burst and
        /// solar results to Interface.
        /// </summary>
        private static void Route_IWRF_Packets(object StateInfo = null)
        {
            lock (RPG_lock)
            {
                if (RPG_router_running)
                    return;

                RPG_router_running = true;
                RPG_router_stop = false;
            }

            while(PacketQueue == null) 
			{
                System.Threading.Thread.Sleep(1);
            }
			DateTime dt = DateTime.UtcNow;
			while (!RPG_router_stop)
			{
                bool process;
                StrongBox<object[]> item;

                process = PacketQueue.TryDequeue(out item);

                object[] p = null;
				if (process)
					p = item.Value;

				while (process && !RPG_router_stop)
				{
					PacketType header = (PacketType)p[0];
					byte[] packetBytes = p[1] as byte[];
					int HostIdx = (int)p[2];

					// Counters are updated here rather than at the socket, so RPGStatus rates
					// reflect framed packets that were dequeued.
					RPG_bytes_received += packetBytes.Length;
					RPG_packets_received++;

					// If the timestamp cannot be read or is out of range, the packet takes the
					// previous packet's time.
					DateTime PacketTime = RPG_last_packet_time;
					if (InPacket(packetBytes, 0, 36))
					{
						// Bytes 24-31 hold whole seconds since the Unix epoch and bytes 32-35
						// nanoseconds; 100 ns make one tick, so 1,500 ns adds 15 ticks.
						long ts_s = BitConverter.ToInt64(packetBytes, 24);
						int ts_ns = BitConverter.ToInt32(packetBytes, 32);
						dt = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
						// Negative seconds are rejected and the upper bound keeps AddSeconds from
						// passing DateTime.MaxValue.
						if (ts_s >= 0 && ts_s < (DateTime.MaxValue - dt).TotalSeconds - 60)
						{
							dt = dt.AddSeconds(ts_s);
							PacketTime = dt.AddTicks(ts_ns / 100);
						}
					}

					RPG_last_packet_time = PacketTime;

					// Each case first checks that the packet is long enough for the offsets it
					// reads, so a short packet is skipped rather than throwing.
					switch (header)  // DD 32
					{
						case PacketType.PlatformGeoreference:
							if (!InPacket(packetBytes, 0, 152))
								break;
							// Offsets follow PlatformGeoreferencePacket's field order with its
							// fields starting at byte 56: two spare floats put altitude_msl_km at
							// 64, and twenty floats put longitude at 136 and latitude at 144.
							// Altitudes are multiplied by 1000 from kilometres.
							RPG_last_latitude = BitConverter.ToDouble(packetBytes, 144); // LLXX 32
							RPG_last_longitude = BitConverter.ToDouble(packetBytes, 136);  // LLXX 32
							RPG_last_alt_msl = BitConverter.ToSingle(packetBytes, 64) * 1000.0f;  // DDVV 32
							RPG_last_alt_agl = BitConverter.ToSingle(packetBytes, 68) * 1000.0f;  // DDVV 32
							break;
						case PacketType.StatusXML: // DD
							if (!InPacket(packetBytes, 0, 128))
								break;
							// The XML byte count sits at 56 and the text starts at 128; the
							// declared length must fit inside the packet.
							int xmllen = BitConverter.ToInt32(packetBytes, 56);
							if (xmllen < 1 || !InPacket(packetBytes, 128, xmllen))
								break;
							string statusxml = System.Text.Encoding.ASCII.GetString(packetBytes, 128, xmllen);
							XmlDocument xml = new XmlDocument();
							// A null resolver stops LoadXml from fetching external resources
							// referenced by the text.
							xml.XmlResolver = null;
							try  // malformed XML or a missing node drops the packet
							{
								// The final character of the text is dropped before parsing.
								// Frequency is stored before the time node is read, so a missing
								// time node still leaves the new frequency in place.
								xml.LoadXml(statusxml.Substring(0, statusxml.Length - 1));
								// Parsed with the invariant culture so a '.' decimal point reads
								// the same under any system locale.
								float freqhz = (float)Convert.ToDouble(xml.SelectNodes("/DowStatus/TransmitterStatus/RfFreqHz")[0].InnerText, System.Globalization.CultureInfo.InvariantCulture);
								if (HostIdx == 0)
									RPG_last_freq_ghz_0 = freqhz;
								else if (HostIdx == 1)
									RPG_last_freq_ghz_1 = freqhz;
								RPG_last_status_time = xml.SelectNodes("/DowStatus/Time")[0].InnerText;
							}
							catch
							{
							}
							break;
						case PacketType.TSProcessing: // DDVVXVDDDDDDDD
							if (!InPacket(packetBytes, 0, 100))
								break;
							// PRTs are stored as read; RPGStatus applies the 1e-6 scale.
							RPG_last_prf_mode = BitConverter.ToInt32(packetBytes, 64);
							RPG_last_prt1 = BitConverter.ToSingle(packetBytes, 72);
							RPG_last_prt2 = BitConverter.ToSingle(packetBytes, 76);
							RPG_last_rtfg = BitConverter.ToSingle(packetBytes, 92);
							RPG_last_gate_size = BitConverter.ToSingle(packetBytes, 96);
							break;
						case PacketType.PulseHeader: // DDDDVDDDDXXXX44VVDDfXXXDDXXXXDDDDXXXXXXXXVVVV
							if (!InPacket(packetBytes, 0, 256))
								break;
							// Azimuth is read for both hosts because the solar report below uses
							// it; scan, elevation, azimuth, pulse width and gate count statics
							// come from host 0 only.
							float az = BitConverter.ToSingle(packetBytes, 92);
							if (HostIdx == 0)
							{
								RPG_last_scan = BitConverter.ToInt32(packetBytes, 64);
								RPG_last_el = BitConverter.ToSingle(packetBytes, 88);
								RPG_last_az = az;
								RPG_last_pulse_width = BitConverter.ToSingle(packetBytes, 104);
								RPG_last_ngates = BitConverter.ToInt32(packetBytes, 108);
							}

							// outgates is the gate count, nrx the receive channel count (at most
							// 4, the size of istart), and format the sample encoding.
							int outgates = BitConverter.ToInt32(packetBytes, 108);
							int nrx = BitConverter.ToInt32(packetBytes, 112);
							int format = BitConverter.ToInt32(packetBytes, 116);

							int[] istart = new int[4];
							// Four per-channel start indexes from byte 140 and four gains from
							// byte 156, 16 bytes each.
							Buffer.BlockCopy(packetBytes, 140, istart, 0, 16);

							float[] igain = new float[4];
							Buffer.BlockCopy(packetBytes, 156, igain, 0, 16);

							float scale = BitConverter.ToSingle(packetBytes, 204);
							float offset = BitConverter.ToSingle(packetBytes, 208);

							if (outgates < 0 || nrx < 0 || nrx > istart.Length)
								break;
							bool gatesInPacket = true;
							if (format == 2)
							{
								// Format 2 stores each gate as two 16-bit values, so a channel
								// needs outgates * 4 bytes starting istart[ch] shorts past byte
								// 256. Example: 500 gates need 2,000 bytes, and istart 1000 starts
								// at byte 2,256. Long arithmetic avoids overflow.
								long copyBytes = (long)outgates * 2 * sizeof(short);
								if (copyBytes > (long)outgates * 4)
									gatesInPacket = false;
								for (int ch = 0; ch < nrx && gatesInPacket; ch++)
									if (istart[ch] < 0 || !InPacket(packetBytes, 256 + (long)istart[ch] * 2, copyBytes))
										gatesInPacket = false;
							}
							else  // only scaled 16-bit samples are decoded; other encodings drop the packet
								gatesInPacket = false;
							if (!gatesInPacket)
								break;

							float[][] I = new float[nrx][];

							// initialize I and Q
							for (int ch = 0; ch < nrx; ch++)
							{
								if (format == 2)
								{
									short[] tmp = new short[outgates * 2];
									Buffer.BlockCopy(packetBytes, 256 + istart[ch] * 2, tmp, 0, outgates * 2 * sizeof(short));

									I[ch] = new float[outgates * 2];
									// Each raw short becomes raw * scale + offset, so raw 1000
									// with scale 0.001 and offset 0 gives 1.0.
									for (int d = 0; d < outgates * 2; d++)
										I[ch][d] = tmp[d] * scale + offset;
								}
								else // DD NOTE
									throw new NotSupportedException("Unsupported IQ sample format: " + format.ToString());
							}

							// identify the solar peak at a specific receiver 
							if (RPG_solar_observation && igain[0] < 0.1 && igain[1] < 0.1)
							{
								// Power is the mean magnitude sqrt(I^2 + Q^2) over all gates and
								// channels, then 10*log10; a mean magnitude of 0.01 gives -20 dB.
								// This runs only when the first two gains are below 0.1.
								double poweri = 0;
								for (int ich = 0; ich < nrx; ich++)
									for (int i = 0; i < outgates; i++)
									{
										float Ii = I[ich][i * 2];
										float Qi = I[ich][i * 2 + 1];
										poweri += Math.Sqrt(Ii * Ii + Qi * Qi);
									}
								poweri = poweri / (nrx * outgates);
								float powerdb = (float)(10 * Math.Log10(poweri));

								// Every qualifying pulse is reported; the peaks below keep the
								// largest value per host index since startup.
								Interface.RPG_SolarObservation(PacketTime, (byte)HostIdx, az, powerdb);

								if (powerdb > RPG_solar_peak_0 && HostIdx == 0)
									RPG_solar_peak_0 = powerdb;
								else if (powerdb > RPG_solar_peak_1 && HostIdx == 1)
									RPG_solar_peak_1 = powerdb;

							}
							break;
						case PacketType.BurstHeader: //DD LLXXDDVVXVXXXXXXDD422dDD4444444444XXXXXXDDDDDDDDDDDDDDDDVV
							if (!InPacket(packetBytes, 0, 128))
								break;
							// The sequence number feeds the status snapshot; n counts complex
							// samples of 4 bytes each starting at byte 128.
							RPG_last_burst_seqn = BitConverter.ToInt64(packetBytes, 56);
							int n = BitConverter.ToInt32(packetBytes, 64);
							if (n < 0 || !InPacket(packetBytes, 128, 4L * n))
								break;
							int iformat = BitConverter.ToInt32(packetBytes, 72);
							float iscale = BitConverter.ToSingle(packetBytes, 76);
							float ioffset = BitConverter.ToSingle(packetBytes, 80);

							// Convert from Intp for calibration pulses //////////////////////
							// read and convert as 16-bit integer complex values

							float[] I_converted = new float[n * 2];

							// Only format 2 is converted; for other formats I_converted stays all
							// zeros of length 2n (six floats for n 3) and is still sent.
							if (iformat == 2)
							{
								short[] tmp = new short[n * 2];
								Buffer.BlockCopy(packetBytes, 128, tmp, 0, 4 * n);
								for (int ii = 0; ii < n; ii++)
								{
									I_converted[ii * 2] = (tmp[ii * 2] * iscale + ioffset);
									I_converted[ii * 2 + 1] = tmp[ii * 2 + 1] * iscale + ioffset;
								}
							}
							Interface.RPG_BurstSent((byte)HostIdx, I_converted);
							break;
					}

					// Slots are cleared before the entry returns to Recycling so the pooled entry
					// does not keep the packet bytes alive.
					p[0] = null;
					p[1] = null;
					p[2] = null;
					p = null;
					packetBytes = null;
					Recycling.Add(item);

					// Keeps draining without sleeping until the queue is empty or a stop is
					// requested.
					process = PacketQueue.TryDequeue(out item);
					if (process)
						p = item.Value;
				}
	            System.Threading.Thread.Sleep(1);
			}

            lock (RPG_lock) // rest the ASYNC processing to restart
            {
                // Both flags are cleared so a later Begin can start a new router.
                RPG_router_running = false;
                RPG_router_stop = false;
            }
        }
        /// <summary>
        /// True when [offset, offset + count) lies inside the array; long parameters keep the sum
        /// from overflowing. Example: a 100-byte packet allows offset 96 with count 4 but not count
        /// 5.
        /// </summary>
        private static bool InPacket(byte[] packetBytes, long offset, long count)
        {
            return offset >= 0 && count >= 0 && offset + count <= packetBytes.Length;
        }
    }
}
