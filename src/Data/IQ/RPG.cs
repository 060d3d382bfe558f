/*
 * Receives IWRF time-series packets over TCP from one or two radar channels and keeps the latest
 * radar state in static fields of RPG. BeginSingle or BeginDual queue one receiver per channel
 * plus one router on the thread pool. Each receiver scans its byte stream for 8-byte leaders with
 * a known id, copies whole packets out and enqueues them with their type and channel. The router
 * dequeues them, decodes georeference, status XML, processing, pulse and burst packets, and either
 * updates the shared fields or passes IQ samples to Interface. Flags guarded by RPG_lock allow one
 * thread per role and let End stop them, while RPGStatus snapshots the shared fields and derives
 * rates, range and Nyquist velocity.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Collections.Concurrent;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Net.NetworkInformation;
using System.Xml;

namespace GURU.Core.Data.IQ
{
  /// <summary>
  /// Contains data from a standard IWRF platform georeference packet.
  /// </summary>
  public class PlatformGeoreferencePacket : IWRFPacket
  {
    /// <summary>
    /// Fields are declared in the order the constructor reads them. The router decodes the same
    /// layout by byte offset: altitude_msl_km is the third float at 64, so spare1 sits at 56, and
    /// longitude follows twenty floats at 136.
    /// </summary>
    float spare1;
    float spare2;
    float altitude_msl_km;
    float altitude_agl_km;
    float ew_velocity_mps;
    float ns_velocity_mps;
    float vert_velocity_mps;
    float heading_deg;
    float roll_deg;
    float pitch_deg;
    float drift_angle_deg;
    float rotation_angle_deg;
    float tilt_deg;
    float ew_horiz_wind_mps;
    float ns_horiz_wind_mps;
    float vert_wind_mps;
    float heading_rate_dps;
    float pitch_rate_dps;
    float drive_angle_1_deg;
    float drive_angle_2_deg;
    double longitude;
    double latitude;
    float track_deg;
    float roll_rate_dps;
    float[] unused;

    /// <summary>
    /// Reads the packet header and packet info from a packet buffer beinning with the next unread position.
    /// </summary>
    /// <param name="br">An instance of a BinaryReader that wraps a packet buffer.</param>
    public PlatformGeoreferencePacket(BinaryReader br) : base(br)
    {
      // Each ReadSingle consumes four bytes and each ReadDouble eight, so reordering or removing a
      // read shifts every later field.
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
      // The 24 trailing floats are read to move the reader past the rest of the body; their values
      // are kept but not interpreted.
      unused = new float[24];
      for (int i = 0; i < unused.Length; i++) unused[i] = br.ReadSingle();
    }

  }

  /// <summary>
  /// Contains data from a standard IWRF georeference correction packet.
  /// </summary>
  public class GeoreferenceCorrectionPacket : IWRFPacket
  {
    float azimuth_corr_deg;
    float elevation_corr_deg;
    float range_delay_corr_mps;
    float longitude_corr_deg;
    float latitude_corr_deg;
    float pressure_alt_corr_km;
    float radar_alt_corr_km;
    float ew_gndspd_corr_mps;
    float ns_gndspd_corr_mps;
    float vert_vel_corr_mps;
    float heading_corr_deg;
    float roll_corr_deg;
    float pitch_corr_deg;
    float drift_corr_deg;
    float rot_angle_corr_deg;
    float tilt_corr_deg;
    float[] unused;

    /// <summary>
    /// Reads the packet header and packet info from a packet buffer beinning with the next unread position.
    /// </summary>
    /// <param name="br">An instance of a BinaryReader that wraps a packet buffer.</param>
    public GeoreferenceCorrectionPacket(BinaryReader br) : base(br)
    {
      // The sixteen correction floats are read in wire order, four bytes each.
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
      // The 34 trailing floats are read only to advance the reader past the remaining body.
      unused = new float[34];
      for (int i = 0; i < unused.Length; i++) unused[i] = br.ReadSingle();
    }

  }

  /// <summary>
  /// Wraps data returned from GURU.Core.Data.IQ.RPG.GetRPGStatus.
  /// </summary>
  public class RPGStatus
  {
    // networking status
    public bool TCP_connected = false;
    /// <summary>
    /// These hold per-second rates over the interval since the previous RPGStatus was built.
    /// Bitrate counts bytes of packet buffers, not bits.
    /// </summary>
    public long PacketRate = 0;
    public long Bitrate = 0;

    // pulse header and velocity calculation
    public long Pulse_Sequence = 0;
    public float LastAzimuth = 0;
    public float LastElevation = 0;
    public int LastScan = 0;
    public float LastPulseWidth = 0;
    public int LastPRFMode = 0;
    /// <summary>
    /// PRT, range and Nyquist start at negative infinity, and callers see these values when no
    /// receiver is connected.
    /// </summary>
    public float LastPRT1 = float.NegativeInfinity;
    public float LastPRT2 = float.NegativeInfinity;
    public float LastRTFG = 0;
    public float LastGateSize = 0;
    public int LastNGates = 0;
    public float LastFrequencyGHz_0 = 0;
    public float LastFrequencyGHz_1 = 0;
    public float LastRange = float.NegativeInfinity;
    public float LastNyquist = float.NegativeInfinity;

    // platform georeference data
    public double LastLatitude = double.NegativeInfinity;
    public double LastLongitude = double.NegativeInfinity;
    public float LastAltitudeMSL = float.NegativeInfinity;
    public float LastAltitudeAGL = float.NegativeInfinity;

    // transmit status data
    public string LastStatusTime = "";

    // all incoming packets
    public DateTime LastPacketTime = DateTime.MinValue;

    // solar monitoring
    public double SolarPeak0 = double.NegativeInfinity;
    public double SolarPeak1 = double.NegativeInfinity;

    /// <summary>
    /// Builds a snapshot by reading RPG's static fields directly. It also resets the rate sampling
    /// marks, so each construction measures only the interval since the previous one.
    /// </summary>
    public RPGStatus()
    {
      //
      // get the rate variables since last request
      //

      TCP_connected = RPG.GetRPGTCPStatus();

      // Without a running receiver the constructor stops here, and every field keeps its
      // initializer.
      if (!TCP_connected) return;

      // Rate is counter growth since the last sample divided by elapsed seconds; 5,000,000 bytes
      // over 2 s gives 2,500,000. On the first call RPG_last_io_sample is 0, so the elapsed time
      // spans all ticks since year 1 and the rate rounds to about zero.
      long BitRate = (long)((RPG.RPG_bytes_received - RPG.RPG_bytes_sampled)/new TimeSpan(DateTime.UtcNow.Ticks - RPG.RPG_last_io_sample).TotalSeconds);
      long PacketRate = (long)((RPG.RPG_packets_received - RPG.RPG_packets_sampled)/new TimeSpan(DateTime.UtcNow.Ticks - RPG.RPG_last_io_sample).TotalSeconds);

      // Storing the current counters and time makes the next call measure from here, so any other
      // GetRPGStatus caller shortens this interval.
      RPG.RPG_bytes_sampled = RPG.RPG_bytes_received;
      RPG.RPG_packets_sampled = RPG.RPG_packets_received;
      RPG.RPG_last_io_sample = DateTime.UtcNow.Ticks;

      //
      // pop out packet data
      //

      this.LastPacketTime = RPG.RPG_last_packet_time;
      this.PacketRate = PacketRate;
      this.Bitrate = BitRate;

      this.Pulse_Sequence = RPG.RPG_last_burst_seqn;
      this.LastAzimuth = RPG.RPG_last_az;
      this.LastElevation = RPG.RPG_last_el;
      this.LastScan = RPG.RPG_last_scan;

      this.LastPulseWidth = RPG.RPG_last_pulse_width;
      this.LastPRFMode = RPG.RPG_last_prf_mode;
      // PRTs are multiplied by 1e-6, so a stored 1000 becomes 0.001. The range and Nyquist
      // formulas below treat that value as seconds when combining it with 3e8.
      this.LastPRT1 = RPG.RPG_last_prt1*1e-6f;
      this.LastPRT2 = RPG.RPG_last_prt2*1e-6f;
      this.LastRTFG = RPG.RPG_last_rtfg;
      this.LastGateSize = RPG.RPG_last_gate_size;
      this.LastNGates = RPG.RPG_last_ngates;
      this.LastFrequencyGHz_0 = RPG.RPG_last_freq_ghz_0;
      this.LastFrequencyGHz_1 = RPG.RPG_last_freq_ghz_1;
      this.LastStatusTime = RPG.RPG_last_status_time;

      this.LastLatitude = RPG.RPG_last_latitude;
      this.LastLongitude = RPG.RPG_last_longitude;
      this.LastAltitudeMSL = RPG.RPG_last_alt_msl;
      this.LastAltitudeAGL = RPG.RPG_last_alt_agl;

      // Solar peaks are copied only while observation is enabled; otherwise they stay at negative
      // infinity.
      if (RPG.RPG_solar_observation)
      {
        this.SolarPeak0 = RPG.RPG_solar_peak_0;
        this.SolarPeak1 = RPG.RPG_solar_peak_1;
      }
      
      //
      // do velocity calculations
      //

      if (this.LastPRT2 > 0)
      {
        // A positive second PRT selects the dual-PRT branch. PRT_diff is the absolute difference
        // of the two PRTs, so 0.001 and 0.00125 give 0.00025.
        float PRT_diff = this.LastPRT1 > this.LastPRT2 ? this.LastPRT1 - this.LastPRT2 : this.LastPRT2 - this.LastPRT1;

        // Unambiguous range is c*PRT/2 using the shorter PRT: 3e8*0.001/2 = 150,000.
        this.LastRange = 3e8f*(this.LastPRT1 > this.LastPRT2 ? this.LastPRT2 : this.LastPRT1)/2;
        // Nyquist is c/f/(4*PRT_diff) using channel 0's frequency; for 9.4e9 and 0.00025 this is
        // about 31.9.
        this.LastNyquist = 3e8f/this.LastFrequencyGHz_0/(4*PRT_diff);
      }
      else
      {
        // In the single-PRT case, a PRT1 of 0.001 gives a range of 150,000 and, at 9.4e9, a
        // Nyquist of about 7.98.
        this.LastRange = 3e8f*this.LastPRT1/2;
        this.LastNyquist = 3e8f/this.LastFrequencyGHz_0/(4*this.LastPRT1);
      }
      
    }

  }

  /// <summary>
  /// API for receiving time series data from radar instruments.
  /// </summary>
  public static class RPG
  {
    /// <summary>
    /// Size in bytes of each of the two stream buffers that every receiver thread allocates.
    /// </summary>
    const int BufferSize = 50000000;

    /// <summary>
    /// RPG_lock guards the running and stop flags when workers start, stop, or are started by
    /// Begin.
    /// </summary>
    private static object RPG_lock = new object();
    private static object TCP_lock = new object();
    /// <summary>
    /// The overall TCP flag is the OR of the per-channel flags for channels 0 and 1 and is
    /// recomputed whenever either changes.
    /// </summary>
    private static bool RPG_tcp_rx_running = false;
    private static bool RPG_tcp_rx0_running = false;
    private static bool RPG_tcp_rx1_running = false;
    private static bool RPG_router_running = false;
    private static bool RPG_raygen_running = false;
    /// <summary>
    /// Worker loops poll the stop flags; End sets them and the Begin methods clear them.
    /// </summary>
    private static bool RPG_stop = false;
    private static bool RPG_tcp_rx_stop = false;
    private static bool RPG_router_stop = false;
    private static bool RPG_raygen_stop = false;

    /// <summary>
    /// When set, pulse packets with low saturation counts feed solar power estimates into the
    /// per-channel peaks.
    /// </summary>
    public static bool RPG_solar_observation = false;

    /// <summary>
    /// The counters and last-seen values below are written by the router thread and read by
    /// RPGStatus.
    /// </summary>
    public static long RPG_last_burst_seqn = 0;
    public static long RPG_packets_received = 0;
    public static long RPG_bytes_received = 0;
    public static long RPG_last_io_sample = 0;
    public static long RPG_bytes_sampled = 0;
    public static long RPG_packets_sampled = 0;

    public static float RPG_last_az = 0;
    public static float RPG_last_el = 0;
    public static int RPG_last_scan = 0;

    public static float RPG_last_pulse_width = 0;
    public static int RPG_last_prf_mode = 0;
    public static float RPG_last_prt1 = 0;
    public static float RPG_last_prt2 = 0;
    public static float RPG_last_rtfg = 0;
    public static float RPG_last_gate_size = 0;
    public static int RPG_last_ngates = 0;
    /// <summary>
    /// Per-channel frequencies are filled from the RfFreqHz value in status XML packets.
    /// </summary>
    public static float RPG_last_freq_ghz_0 = float.NegativeInfinity;
    public static float RPG_last_freq_ghz_1 = float.NegativeInfinity;
    public static string RPG_last_status_time = "";

    public static double RPG_last_latitude = IWRFPacket.IWRF_MISSING_DOUBLE;
    public static double RPG_last_longitude = IWRFPacket.IWRF_MISSING_DOUBLE;
    public static float RPG_last_alt_msl = IWRFPacket.IWRF_MISSING_FLOAT;
    public static float RPG_last_alt_agl = IWRFPacket.IWRF_MISSING_FLOAT;

    public static DateTime RPG_last_packet_time = DateTime.MinValue;

    public static double RPG_solar_peak_0 = double.NegativeInfinity;
    public static double RPG_solar_peak_1 = double.NegativeInfinity;

    // packet stuff
    static int[] ValidPackets = new int[] { 0x77770001, 0x77770002, 0x77770003, 0x77770004, 0x77770005, 
                                            0x77770006, 0x77770007, 0x77770008, 0x77770009, 0x7777000A, 
                                            0x7777000B, 0x7777000C, 0x7777000D, 0x7777000E, 0x7777000F, 
                                            0x77770010, 0x77770011, 0x77770012, 0x77770013, 0x77770070, 
                                            0x77770071, 0x77770101, 0x77770102, 0x77770103, 0x77770111, 
                                            0x77770112 };

    /// <summary>
    /// Begin collecting IQ data from a single instrument, only routing two channels.
    /// </summary>
    /// <param name="Host">The endpoint of the IP socket.</param>
    /// <param name="Format">The type of IQ format being transmitted.</param>
    public static void BeginSingle(IPEndPoint Host, TimeSeriesFormat Format)
    {
      // The check and flag reset happen under RPG_lock. If any worker is still running, the call
      // does nothing, so a restart needs the previous workers to have exited after End.
      lock (RPG_lock)
      {
        if (RPG.GetRPGThreadStatus()) return;
        RPG_stop = false;
        RPG_tcp_rx_stop = false;
        RPG_router_stop = false;
        RPG_raygen_stop = false;
      }

      // Only IWRF_TS starts workers, and any other format returns with nothing queued. The object
      // array carries channel index 0 and the endpoint to the receiver.
      switch (Format)
      {
       case TimeSeriesFormat.IWRF_TS:
        ThreadPool.QueueUserWorkItem(new WaitCallback(Receive_IWRF_TCP), new object[] { 0, Host });
        ThreadPool.QueueUserWorkItem(new WaitCallback(Route_IWRF_Packets), Host);
        break;
      }

    }

    /// <summary>
    /// Begin collecting dual polarization IQ data from a two instruments, only routing two channels.
    /// </summary>
    /// <param name="Hosts">The endpoints of the IP sockets.</param>
    /// <param name="Format">The type of IQ format being transmitted.</param>
    public static void BeginDual(IPEndPoint[] Hosts, TimeSeriesFormat Format)
    {
      lock (RPG_lock)
      {
        if (RPG.GetRPGThreadStatus()) return;
        RPG_stop = false;
        RPG_tcp_rx_stop = false;
        RPG_router_stop = false;
        RPG_raygen_stop = false;
      }

      switch (Format)
      {
        case TimeSeriesFormat.IWRF_TS:
          // Both receivers feed the same PacketQueue. One router serves both and tells them apart
          // by the channel index stored with each packet.
          ThreadPool.QueueUserWorkItem(new WaitCallback(Receive_IWRF_TCP), new object[] { 0, Hosts[0] }); // Ch A
          ThreadPool.QueueUserWorkItem(new WaitCallback(Receive_IWRF_TCP), new object[] { 1, Hosts[1] }); // Ch B
          ThreadPool.QueueUserWorkItem(new WaitCallback(Route_IWRF_Packets), null);
          break;
      }
    }

    /// <summary>
    /// End data collection.
    /// </summary>
    public static void End()
    {
      // End only sets flags; workers exit when they next check them. A receiver blocked in Receive
      // returns only when data arrives or the socket closes.
      lock (RPG_lock)
      {
        RPG_stop = true;
        RPG_tcp_rx_stop = true;
        RPG_router_stop = true;
        RPG_raygen_stop = true;
      }
    }

    /// <summary>
    /// Determines whether an RPG thread is running.
    /// </summary>
    /// <returns>Whether an RPG thread is running.</returns>
    public static bool GetRPGThreadStatus()
    {
      // True while any receiver or the router runs; the Begin methods use it to refuse a second
      // start.
      return RPG_tcp_rx_running || RPG_router_running || RPG_raygen_running;
    }

    /// <summary>
    /// Determines whether the TCP receive thread is running.
    /// </summary>
    /// <returns>Whether the TCP thread is running.</returns>
    public static bool GetRPGTCPStatus()
    {
      return RPG_tcp_rx_running;
    }

    /// <summary>
    /// Determines whether the packet router thread is running.
    /// </summary>
    /// <returns>Whether the packet router thread is running.</returns>
    public static bool GetRPGRouterStatus()
    {
      return RPG_router_running;
    }

    /// <summary>
    /// Gets status information from data collection, specifically the last position, attitude, and time.
    /// </summary>
    /// <returns>A data structure containing status information.</returns>
    public static RPGStatus GetRPGStatus()
    {
      return new RPGStatus();
    }

    /* Thread 0 */

    static ConcurrentBag<StrongBox<object[]>> Recycling = new ConcurrentBag<StrongBox<object[]>>();

    /// <summary>
    /// Receives IWRF TCP packets.
    /// </summary>
    private static void Receive_IWRF_TCP(object StateInfo)
    {
      // parse state object
      object[] Info = StateInfo as object[];
      // StateInfo must be an object array holding the channel index and then the endpoint, as the
      // Begin methods build it.
      IPEndPoint EndPoint = Info[1] as IPEndPoint;
      int Channel = (int) Info[0];

      // ensure only one consumer is running; make thread running flag true
      lock (RPG_lock)
      {
        // Per-channel flags let two receivers run at once but stop a duplicate for the same
        // channel, which returns before allocating anything.
        if (Channel == 0)
        {
          if (RPG_tcp_rx0_running) return;
          RPG_tcp_rx0_running = true;
        }
        else
        {
          if (RPG_tcp_rx1_running) return;
          RPG_tcp_rx1_running = true;
        }
        RPG_tcp_rx_running = RPG_tcp_rx0_running || RPG_tcp_rx1_running;
        RPG_tcp_rx_stop = false;
      }

      // allocate large buffer for parsing receiving data
      MemoryStream[] MSBuffer = new MemoryStream[2];
      // The two buffers alternate. When incoming data would overflow the active one, the unparsed
      // tail moves to the start of the other.
      MSBuffer[0] = new MemoryStream(new byte[BufferSize]);
      MSBuffer[1] = new MemoryStream(new byte[BufferSize]);

      // Each Receive reads at most 8192 bytes into this scratch array before the bytes are copied
      // into the active stream.
      byte[] TCPBuffer = new byte[8192];

      // initialize memory stream variables
      int Index = 0;
      MemoryStream MS = MSBuffer[Index];
      MS.Position = 0;

      try
      {
        // initiate socket object
        using Socket TCPClient = new Socket(EndPoint.AddressFamily, SocketType.Stream, ProtocolType.Tcp);

        try
        {
          // connect socket object
          TCPClient.Connect(EndPoint);

          // initialize loop variables
          long ReadPosition = MS.Position;
          // ReadPosition marks the first unparsed byte and WritePosition the end of received data.
          // Bytes between them wait for a complete packet.
          long WritePosition = MS.Position;

          // The leader is the first 8 bytes of a candidate packet: a little-endian packet id, then
          // the total packet length.
          byte[] Leader = new byte[8];
          int[] LeaderValues = new int[2];
          // If this pair of words is met while scanning for an id, the scan stops there.
          int[] LLTFPacket = new int[] { 0x2A2A2A2A, 0x7E7E7E7E };

          bool ValidPacket = false;
          long PacketEnd = 0;

          // The loop ends on a stop request, on disconnect, or when a zero-length receive shows
          // that the peer closed.
          while (!RPG_tcp_rx_stop && TCPClient.Connected)
          {
            try
            {
              MS.Position = WritePosition;

              int RECVLength = TCPClient.Receive(TCPBuffer);

              // Chunks keep being appended while each fits before the buffer end. When a chunk
              // would not fit, control leaves this loop with RECVLength still holding the
              // unwritten chunk for the buffer swap below.
              while (RECVLength > 0 && (WritePosition + RECVLength) < MS.Length && !RPG_tcp_rx_stop)
              {
                if (RECVLength > 0)
                {
                  MS.Position = WritePosition;
                  MS.Write(TCPBuffer, 0, RECVLength);
                  WritePosition = MS.Position;
                }

                // Parsing restarts at ReadPosition, so a packet split across receives is retried
                // once more bytes arrive.
                MS.Position = ReadPosition;

                // A leader needs at least 8 unparsed bytes.
                while (MS.Position <= (WritePosition - 8) && !RPG_tcp_rx_stop)
                {
                  MS.Read(Leader, 0, Leader.Length);
                  LeaderValues[0] = BitConverter.ToInt32(Leader, 0);
                  LeaderValues[1] = BitConverter.ToInt32(Leader, 4);
                  // The position is rewound so ReadPosition points at the leader itself;
                  // PacketLength counts from there, leader included.
                  MS.Position -= 8;
                  ValidPacket = ValidPackets.Contains(LeaderValues[0]);

                  // When the id is unknown, the scan slides one byte at a time until a known id
                  // appears or fewer than 8 bytes remain.
                  while (MS.Position < (WritePosition - 8) && !ValidPacket && !RPG_tcp_rx_stop)
                  {
                    MS.Position++;
                    MS.Read(Leader, 0, Leader.Length);
                    LeaderValues[0] = BitConverter.ToInt32(Leader, 0);
                    LeaderValues[1] = BitConverter.ToInt32(Leader, 4);
                    ValidPacket = ValidPackets.Contains(LeaderValues[0]);

                    // On this marker the scan stops with the position after the marker's 8 bytes,
                    // so those bytes fall behind ReadPosition and are skipped.
                    if (LeaderValues.SequenceEqual(LLTFPacket))
                    {
                      break;
                    }

                    MS.Position -= 8;

                    if (ValidPacket) break;
                  }

                  // ReadPosition now points at a leader with a known id, or at the spot where
                  // scanning stopped.
                  ReadPosition = MS.Position;

                  int PacketType = LeaderValues[0];
                  int PacketLength = LeaderValues[1];

                  // A length shorter than the leader cannot be a packet, so parsing resumes one
                  // byte later.
                  if (ValidPacket && PacketLength < Leader.Length)
                  {
                    MS.Position = ReadPosition + 1;
                    ReadPosition = MS.Position;
                    continue;
                  }

                  // For example, a packet at ReadPosition 1000 with length 200 ends at 1200 and is
                  // copied out only once WritePosition reaches 1200.
                  PacketEnd = ReadPosition + PacketLength;

                  // The whole packet must already be in the buffer. If it is not, or no known id was
                  // found, stop parsing and wait for more bytes, with ReadPosition kept at the leader.
                  if (ValidPacket && PacketEnd <= MS.Length && PacketEnd <= WritePosition && !RPG_tcp_rx_stop)
                  {
                    if (ValidPacket)
                    {
                      // Each packet gets its own array that includes its leader, so the router's
                      // offsets count from the packet start.
                      byte[] PacketBuffer = new byte[PacketLength];
                      MS.Read(PacketBuffer, 0, PacketLength);
                      StrongBox<object[]> Recyc;
                      // Boxes are taken from Recycling when one is available, otherwise created.
                      // The router returns every box after use, so boxes are reused across
                      // packets.
                      if (!Recycling.TryTake(out Recyc)) Recyc = new StrongBox<object[]>(new object[] { null, null, null });
                      Recyc.Value[0] = PacketType;
                      Recyc.Value[1] = PacketBuffer;
                      Recyc.Value[2] = Channel;
                      PacketQueue.Enqueue(Recyc);

                      // Moving ReadPosition past the copied packet lets the next leader be parsed.
                      ReadPosition = MS.Position;
                    }
                  }
                  else break;
                }
                // Receiving again here keeps parsing inside this loop for as long as chunks fit.
                RECVLength = TCPClient.Receive(TCPBuffer);
              }

              // The peer closed the connection, so receiving ends.
              if (RECVLength == 0) break;

              // This point is reached with data in hand only when the chunk would not fit, so the
              // buffers swap.
              if (RECVLength > 0)
              {
                // Index flips between the two buffers: 0*-1+1 = 1 and 1*-1+1 = 0.
                int IndexNext = Index * -1 + 1;
                // Bytes from the current position to WritePosition go to the start of the other
                // buffer, followed by the chunk that did not fit. Parsing then restarts at 0
                // there.
                long Rem = WritePosition - MS.Position;
                byte[] RemBytes = new byte[Rem];
                MS.Read(RemBytes, 0, (int)Rem);
                MS = MSBuffer[IndexNext];
                Index = IndexNext;
                MS.Position = 0;
                MS.Write(RemBytes, 0, (int)Rem);
                MS.Write(TCPBuffer, 0, RECVLength);
                RemBytes = null;
                WritePosition = MS.Position;
                ReadPosition = 0;
              }

            }
            catch
            {

            }

          }

          // Reached after the loop ends; the using declaration disposes the socket when the outer
          // try block exits.
          TCPClient.Shutdown(SocketShutdown.Both);
          TCPClient.Close();
        }
        catch (Exception e)
        {
          // Connection and socket errors are printed with a tag per nesting level and end the
          // thread.
          Interface.Print("iq-i", e.Message);
        }
      }
      catch (Exception e)
      {
        Interface.Print("iq-o", e.Message);
      }

      // Clearing this channel's flag and recomputing the OR lets a Begin call succeed once the
      // router has stopped too.
      lock (RPG_lock)
      {
        if (Channel == 0)
        {
          RPG_tcp_rx0_running = false;
        }
        else
        {
          RPG_tcp_rx1_running = false;
        }
        RPG_tcp_rx_running = RPG_tcp_rx0_running || RPG_tcp_rx1_running;
      }
    }


    /* Thread 1 */

    static ConcurrentQueue<StrongBox<object[]>> PacketQueue = new ConcurrentQueue<StrongBox<object[]>>();

    /// <summary>
    /// Processes incoming packets based on type; this method is executed from its own thread.
    /// </summary>
    private static void Route_IWRF_Packets(object StateInfo)
    {
      // Only one router runs; a second queued router returns at once.
      lock (RPG_lock)
      {
        if (RPG_router_running) return;
        RPG_router_running = true;
        RPG_router_stop = false;
      }

      while (PacketQueue == null) Thread.Sleep(1);

      // The outer loop polls the queue every millisecond until stopped, while the inner loop
      // drains all queued packets first.
      while (!RPG_router_stop)
      {
        bool HaveQueueItem;
        StrongBox<object[]> Recyc;
        HaveQueueItem = PacketQueue.TryDequeue(out Recyc);

        object[] QueueItem = null;

        if (HaveQueueItem)
        {
          QueueItem = Recyc.Value;
        }

        while (HaveQueueItem && !RPG_router_stop)
        {

          // localize queue object
          PacketType PacketType = (PacketType) QueueItem[0];
          byte[] PacketBuffer = QueueItem[1] as byte[];
          int Channel = (int)QueueItem[2];

          // Counters grow when packets are dequeued, so RPGStatus rates reflect routed packets
          // rather than raw socket bytes.
          RPG.RPG_bytes_received += PacketBuffer.Length;
          RPG.RPG_packets_received++;

          try
          {
            // Every packet's time comes from bytes 24 (seconds added to 1970 UTC) and 32
            // (nanoseconds). Dividing nanoseconds by 100 gives ticks, so 1,500,000 ns becomes
            // 15,000 ticks, or 1.5 ms.
            long Seconds = BitConverter.ToInt64(PacketBuffer, 24);
            int Nanoseconds = BitConverter.ToInt32(PacketBuffer, 32);

            DateTime PacketTime = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddSeconds(Seconds).AddTicks(Nanoseconds/100);
            RPG.RPG_last_packet_time = PacketTime;

            // route packet
            switch (PacketType)
            {
              case PacketType.PlatformGeoreference:
                // These offsets match the PlatformGeoreferencePacket layout, with latitude at 144
                // and longitude at 136. Altitudes at 64 and 68 are multiplied by 1000.
                RPG.RPG_last_latitude = BitConverter.ToDouble(PacketBuffer, 144);
                RPG.RPG_last_longitude = BitConverter.ToDouble(PacketBuffer, 136);
                RPG.RPG_last_alt_msl = BitConverter.ToSingle(PacketBuffer, 64) * 1000;
                RPG.RPG_last_alt_agl = BitConverter.ToSingle(PacketBuffer, 68) * 1000;
                break;
              case PacketType.StatusXML:
                // The text length is read from byte 56 and the text starts at byte 128; the final
                // character is dropped before parsing.
                string StatXML = Encoding.ASCII.GetString(PacketBuffer, 64 * 2, BitConverter.ToInt32(PacketBuffer, 56));
                XmlDocument XmlDoc = new XmlDocument();
                // A null XmlResolver keeps LoadXml from resolving external resources that the
                // document references.
                XmlDoc.XmlResolver = null;

                XmlDoc.LoadXml(StatXML.Substring(0, StatXML.Length - 1));

                // Parsing uses the invariant culture, so a decimal point reads the same on any
                // locale. A missing node ends in an exception, and the packet is dropped.
                float TransmitFreq = (float)Convert.ToDouble(XmlDoc.SelectNodes("/DowStatus/TransmitterStatus/RfFreqHz")[0].InnerText, CultureInfo.InvariantCulture);

                // Each channel keeps its own frequency; only channel 0's feeds the Nyquist
                // calculation in RPGStatus.
                if (Channel == 0) RPG.RPG_last_freq_ghz_0 = TransmitFreq;
                else if (Channel == 1) RPG.RPG_last_freq_ghz_1 = TransmitFreq;

                RPG.RPG_last_status_time = XmlDoc.SelectNodes("/DowStatus/Time")[0].InnerText;

                break;
              case PacketType.TSProcessing:
                // These processing values are read regardless of channel, so the latest packet
                // from either channel wins.
                RPG.RPG_last_prf_mode = BitConverter.ToInt32(PacketBuffer, 64);
                RPG.RPG_last_prt1 = BitConverter.ToSingle(PacketBuffer, 72);
                RPG.RPG_last_prt2 = BitConverter.ToSingle(PacketBuffer, 76);
                RPG.RPG_last_rtfg = BitConverter.ToSingle(PacketBuffer, 92);
                RPG.RPG_last_gate_size = BitConverter.ToSingle(PacketBuffer, 96);
                break;
              case PacketType.PulseHeader:

                float Elevation = BitConverter.ToSingle(PacketBuffer, 88);
                float Azimuth = BitConverter.ToSingle(PacketBuffer, 92);

                // Only channel 0 updates scan, angles, pulse width and gate count, while IQ
                // decoding and the solar check below run for both channels.
                if (Channel == 0)
                {
                  RPG.RPG_last_scan = BitConverter.ToInt32(PacketBuffer, 64);
                  RPG.RPG_last_el = Elevation;
                  RPG.RPG_last_az = Azimuth;
                  RPG.RPG_last_pulse_width = BitConverter.ToSingle(PacketBuffer, 52 * 2);
                  RPG.RPG_last_ngates = BitConverter.ToInt32(PacketBuffer, 108);
                }

                int NGates = BitConverter.ToInt32(PacketBuffer, 108);
                int NChannels = BitConverter.ToInt32(PacketBuffer, 56 * 2);
                // Offsets written as n*4 are 32-bit word indexes into the header, so 29*4 = 116
                // holds the encoding and 35*4 = 140 starts the four gate offsets.
                IWRF.IQEncoding PulseEncoding = (IWRF.IQEncoding)BitConverter.ToInt32(PacketBuffer, 29 * 4);
                int[] GateStarts = new int[4];
                Buffer.BlockCopy(PacketBuffer, 35 * 4, GateStarts, 0, 16);
                float[] SaturationCounts = new float[4];
                Buffer.BlockCopy(PacketBuffer, 39 * 4, SaturationCounts, 0, 16);
                float Scale = BitConverter.ToSingle(PacketBuffer, 51 * 4);
                float Offset = BitConverter.ToSingle(PacketBuffer, 52 * 4);
                int NGatesBurst = BitConverter.ToInt32(PacketBuffer, 53 * 4);
                float StartRange = BitConverter.ToSingle(PacketBuffer, 54 * 4);
                float GateSpacing = BitConverter.ToSingle(PacketBuffer, 55 * 4);

                // NChannels is capped at 4 because GateStarts holds only four entries.
                if (NGates < 0 || NChannels < 0 || NChannels > GateStarts.Length) throw new InvalidDataException();

                float[][] IQData_V = new float[NChannels][];

                for (int j = 0; j < NChannels; j++)
                {
                  short[] Samples;
                  switch (PulseEncoding)
                  {
                    case IWRF.IQEncoding.IWRF_IQ_ENCODING_SCALED_SI16:
                      // The bounds check uses long arithmetic. Samples start at byte 256,
                      // GateStarts[j] is scaled by 2 to bytes, and each gate takes 4 bytes, so 100
                      // gates from start 0 need 656 bytes.
                      if (GateStarts[j] < 0 || 256L + GateStarts[j] * 2L + NGates * 2L * sizeof(short) > PacketBuffer.Length) throw new InvalidDataException();
                      Samples = new short[NGates * 2];
                      Buffer.BlockCopy(PacketBuffer, 256 + GateStarts[j] * 2, Samples, 0, NGates * 2 * sizeof(short));
                      IQData_V[j] = new float[NGates * 2];
                      for (int i = 0; i < (NGates * 2); i++) IQData_V[j][i] = Samples[i] * Scale + Offset;
                      break;
                    default:
                      // Only the scaled 16-bit encoding is decoded; any other encoding throws and
                      // the packet is dropped.
                      throw new NotSupportedException();
                  }
                }

                // Solar calibration
                if (RPG_solar_observation && (SaturationCounts[0] < 0.1 && SaturationCounts[1] < 0.1)) // This applies a crude RFI filter since it is gated on saturation counts.
                {
                  // The mean of sqrt(I*I+Q*Q) over all channels and gates becomes 10*log10 of it,
                  // so a mean of 100 gives 20. With zero channels or gates the mean is NaN, and
                  // neither peak changes.
                  double MagnitudeSum = 0;
                  for (int i = 0; i < NChannels; i++)
                  {
                    for (int j = 0; j < NGates; j++)
                    {
                      float I = IQData_V[i][j * 2];
                      float Q = IQData_V[i][j * 2 + 1];
                      MagnitudeSum += Math.Sqrt(I * I + Q * Q);
                    }
                  }
                  MagnitudeSum /= NChannels * NGates;

                  float SolarPeak = (float) (10 * Math.Log10(MagnitudeSum)); // GURU's calculation

                  // Every qualifying pulse is reported with its time, channel and azimuth, but
                  // only the per-channel maximum is kept in RPG.
                  Interface.RPG_SolarObservation(PacketTime, (byte)Channel, Azimuth, SolarPeak);

                  // Peaks only grow, and because they start at negative infinity the first
                  // observation is always stored.
                  if (SolarPeak > RPG.RPG_solar_peak_0 && Channel == 0) RPG.RPG_solar_peak_0 = SolarPeak;
                  else if (SolarPeak > RPG.RPG_solar_peak_1 && Channel == 1) RPG.RPG_solar_peak_1 = SolarPeak;
                }

                break;
              case PacketType.BurstHeader:
                // Burst packets update the sequence number and pass their IQ samples on for either
                // channel.
                RPG.RPG_last_burst_seqn = BitConverter.ToInt64(PacketBuffer, 56);

                int NBurstSamples = BitConverter.ToInt32(PacketBuffer, 64);
                IWRF.IQEncoding BurstEncoding = (IWRF.IQEncoding)BitConverter.ToInt32(PacketBuffer, 72);
                float BurstScale = BitConverter.ToSingle(PacketBuffer, 76);
                float BurstOffset = BitConverter.ToSingle(PacketBuffer, 80);

                if (NBurstSamples < 0 || 32L * 4 + 4L * NBurstSamples > PacketBuffer.Length) throw new InvalidDataException();

                float[] IQData = new float[NBurstSamples * 2];

                switch (BurstEncoding)
                {
                  case (IWRF.IQEncoding.IWRF_IQ_ENCODING_SCALED_SI16):
                    short[] BurstSamples = new short[NBurstSamples * 2];
                    // For other encodings the switch does nothing, and IQData stays all zeros but
                    // is still passed on.
                    Buffer.BlockCopy(PacketBuffer, 32 * 4, BurstSamples, 0, 4 * NBurstSamples);
                    for (int i = 0; i < NBurstSamples; i++)
                    {
                      IQData[i * 2] = BurstSamples[i * 2] * BurstScale + BurstOffset;
                      IQData[i * 2 + 1] = BurstSamples[i * 2 + 1] * BurstScale + BurstOffset;
                    }
                    break;
                }

                Interface.RPG_BurstSent((byte) Channel, IQData);

                break;
            }
          }
          catch
          {

          }

          // Any failure while decoding is swallowed by the empty catch above. Either way the box
          // is cleared and returned to Recycling for the receivers to reuse.
          QueueItem[0] = null;
          QueueItem[1] = null;
          QueueItem[2] = null;
          QueueItem = null;
          PacketBuffer = null;

          Recycling.Add(Recyc);

          // The next packet is taken at once, so a backlog drains without the 1 ms sleep.
          HaveQueueItem = PacketQueue.TryDequeue(out Recyc);
          if (HaveQueueItem)
          {
            QueueItem = Recyc.Value;
          }
        }

        Thread.Sleep(1);
      }

      // Clearing both flags lets a later Begin start a new router.
      lock (RPG_lock)
      {
        RPG_router_running = false;
        RPG_router_stop = false;
      }

    }
  }
}
