/*
 * Receives NMEA sentences over UDP and keeps the latest heading, position, speed and bearing in
 * static fields. Begin binds a client, then queues Listen on the thread pool; Listen connects to
 * the gateway, starts Process and feeds received datagrams into a queue that both share. Process
 * drains that queue, splits it into sentences, parses HDG and RMC and records values with UTC
 * timestamps. Begin must run first, since Listen reads NMEAGateway, and End closes the client.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace GURU.Core.Data.Georeference
{
    public static class NMEA
    {
        private static UdpClient UDPClient = null;
        private static Dictionary<DateTime, double> Headings = new Dictionary<DateTime, double>();
        private static Dictionary<DateTime, double> Bearings = new Dictionary<DateTime, double>();
        /// <summary>
        /// Negative infinity marks a value that has not been set, and for bearing one that is not
        /// valid.
        /// </summary>
        public static double LastHeading = double.NegativeInfinity;
        public static double LastBearing = double.NegativeInfinity;
        public static double LastSpeed = 0;
        public static double LastLatitude = double.NegativeInfinity;
        public static double LastLongitude = double.NegativeInfinity;
        public static IPEndPoint NMEAGateway = null;
        public static DateTime LastData;

        public static void Begin(IPEndPoint Gateway)
        {
            // Headings is cleared under the lock that GetHeading and Process use for it.
            lock (Headings) Headings.Clear();
            Bearings.Clear();
            End();
            // The local port is the gateway's port, bound on all interfaces.
            UDPClient = new UdpClient(new IPEndPoint(IPAddress.Any, Gateway.Port));
            NMEAGateway = Gateway;
            Queue<byte[]> Data = new Queue<byte[]>();
            // Both worker threads get the same state array, so they share one client and one
            // queue, which they lock while they change it.
            ThreadPool.QueueUserWorkItem(new WaitCallback(Listen), new object[] { UDPClient, Data });
        }

        public static void End()
        {
            if (UDPClient != null)
                UDPClient.Close();
        }

        public static void Listen(Object StateInfo)
        {
            object[] Args = StateInfo as object[];
            UdpClient Client = Args[0] as UdpClient;
            Queue<byte[]> Data = Args[1] as Queue<byte[]>;

            // Listen waits until the socket reports connected before starting Process, because
            // Process stops looping once the socket is not connected and its queue is empty.
            Client.Connect(NMEAGateway);
            while (!Client.Client.Connected)
                Thread.Sleep(1);
            ThreadPool.QueueUserWorkItem(new WaitCallback(Process), StateInfo);

            while (Client.Client != null && Client.Client.Connected)
            {
                try
                {
                    // Polling the receive task every millisecond lets the loop notice a
                    // disconnect; a datagram whose receive has not finished by then is not queued.
                    Task<UdpReceiveResult> ReceiveTask = Client.ReceiveAsync();
                    while (!ReceiveTask.IsCompleted && Client.Client.Connected)
                        Thread.Sleep(1);
                    if (ReceiveTask.IsCompleted)
                        lock (Data) Data.Enqueue(ReceiveTask.Result.Buffer);
                }
                catch { }
            }
        }

        public static void Process(Object StateInfo)
        {
            object[] Args = StateInfo as object[];
            UdpClient Client = Args[0] as UdpClient;
            Queue<byte[]> Data = Args[1] as Queue<byte[]>;

            while ((Client.Client != null && Client.Client.Connected) || Data.Count > 0)
            {

                if (Data.Count > 0)
                {
                    // All queued datagrams are joined before splitting, so a sentence that spans
                    // two datagrams parses whole when both are queued together.
                    string Str = "";
                    lock (Data)
                        while (Data.Count > 0)
                            Str += Encoding.ASCII.GetString(Data.Dequeue());

                    // Carriage returns are removed, so CRLF and LF line endings split alike.
                    foreach (string Sentence in Str.Replace("\r", "").Split("\n".ToCharArray()))
                    {
                        // The checksum after '*' splits off as a field of its own, so it is not
                        // read as part of the last field.
                        string[] Parts = Sentence.Split(",*".ToCharArray());

                        // EndsWith accepts any talker prefix, such as "$HCHDG".
                        if (Parts[0].EndsWith("HDG"))  // Magnetic Heading, Deviation, Variation
                        {
                            // The code reads fields 1 to 5: heading, deviation, its direction,
                            // variation, its direction.
                            if (Parts.Length < 6)
                                continue;
                            // An empty deviation or variation field counts as 0.
                            double Heading, Deviation = 0, Variation = 0;
                            if (!TryParseNumber(Parts[1], out Heading)
                                || (Parts[2].Length > 0 && !TryParseNumber(Parts[2], out Deviation))
                                || (Parts[4].Length > 0 && !TryParseNumber(Parts[4], out Variation)))
                                continue;
                            // East values are negated so the subtraction below adds them: heading
                            // 100, deviation 2 E and variation 5 W give 100 + 2 - 5 = 97.
                            Deviation *= (Parts[3] == "E" ? -1 : 1);
                            Variation *= (Parts[5] == "E" ? -1 : 1);
                            LastHeading = Heading - Deviation - Variation;
                            // The dictionary keeps the uncorrected heading, while LastHeading
                            // holds the corrected one.
                            lock (Headings) Headings[DateTime.UtcNow] = Heading;
                        }
                        else if (Parts[0].EndsWith("RMC"))  // Recommended minimum specific GPS/Transit data 
                        {
                            // The code reads fields 3 to 8: latitude, N/S, longitude, E/W, speed
                            // and track.
                            if (Parts.Length < 9)
                                continue;
                            // The two digits before the dot start the minutes: "4916.45" splits
                            // into degrees "49" and minutes "16.45", giving 49 + 16.45 / 60 ≈
                            // 49.2742.
                            int LatDot = Parts[3].IndexOf('.');
                            int LonDot = Parts[5].IndexOf('.');
                            double LatitudeDegrees, LatitudeMinutes, LongitudeDegrees, LongitudeMinutes, Speed, Bearing;
                            // A field with no dot or fewer than two digits before it is skipped;
                            // with exactly two, the empty degree part fails to parse and the
                            // sentence is skipped too.
                            if (LatDot < 2 || LonDot < 2
                                || !TryParseNumber(Parts[3].Substring(0, LatDot - 2), out LatitudeDegrees)
                                || !TryParseNumber(Parts[3].Substring(LatDot - 2), out LatitudeMinutes)
                                || !TryParseNumber(Parts[5].Substring(0, LonDot - 2), out LongitudeDegrees)
                                || !TryParseNumber(Parts[5].Substring(LonDot - 2), out LongitudeMinutes)
                                || !TryParseNumber(Parts[7], out Speed)
                                || !TryParseNumber(Parts[8], out Bearing))
                                continue;

                            // Degrees and minutes both take the sign, so "S" gives -49.2742 rather
                            // than -49 + 0.2742.
                            LatitudeDegrees = LatitudeDegrees * (Parts[4] == "S" ? -1 : 1);
                            LatitudeMinutes = LatitudeMinutes / 60 * (Parts[4] == "S" ? -1 : 1);
                            LongitudeDegrees = LongitudeDegrees * (Parts[6] == "W" ? -1 : 1);
                            LongitudeMinutes = LongitudeMinutes / 60 * (Parts[6] == "W" ? -1 : 1);

                            double Latitude = LatitudeDegrees + LatitudeMinutes;
                            double Longitude = LongitudeDegrees + LongitudeMinutes;

                            // Below a speed of 25, in the sentence's units (knots in RMC), the
                            // bearing is stored as negative infinity.
                            if (Speed < 25)
                                Bearing = double.NegativeInfinity;
                            LastLatitude = Latitude;
                            LastLongitude = Longitude;
                            LastSpeed = Speed;
                            LastBearing = Bearing;
                            Bearings[DateTime.UtcNow] = Bearing;
                        }
                        // LastData is set for every line not skipped above, including empty lines
                        // and other sentence types.
                        LastData = DateTime.UtcNow;
                    }
                }

                Thread.Sleep(1);
            }
        }
        /// <summary>
        /// Invariant culture keeps '.' as the decimal sign whatever the system locale; an empty
        /// string fails.
        /// </summary>
        private static bool TryParseNumber(string Text, out double Value)
        {
            return double.TryParse(Text, System.Globalization.NumberStyles.Float | System.Globalization.NumberStyles.AllowThousands, System.Globalization.CultureInfo.InvariantCulture, out Value);
        }

        /// <summary>
        /// Returns the first heading stamped strictly between bgn and end in the dictionary's
        /// enumeration order, or negative infinity if none.
        /// </summary>
        public static double GetHeading(DateTime bgn, DateTime end)
        {
            List<KeyValuePair<DateTime, double>> Hds;
            // Process adds headings on its own thread, so the copy is taken under the same lock.
            lock (Headings) Hds = Headings.ToList().Where(x => x.Key > bgn && x.Key < end).ToList();
            if (Hds.Count > 0)
                return Hds[0].Value;
            return double.NegativeInfinity;
        }
    }
}
