using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Sockets;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace GURU.Core.Data.Georeference
{
    public static class NMEA
    {

        private static UdpClient UDPClient;
        public static IPEndPoint NMEAGateway;
        public static double LastHeading = double.NegativeInfinity;
        public static double LastBearing = double.NegativeInfinity;
        public static double LastSpeed = 0.0f;
        public static double LastLatitude = double.NegativeInfinity;
        public static double LastLongitude = double.NegativeInfinity;
        public static DateTime LastData;
        private static Dictionary<DateTime, double> Headings = new Dictionary<DateTime, double>();
        private static Dictionary<DateTime, double> Bearings = new Dictionary<DateTime, double>();




        public static void Begin(IPEndPoint Gateway)
        {
            Headings.Clear();
            Bearings.Clear();
            End();
            UDPClient = new UdpClient(new IPEndPoint(IPAddress.Any, Gateway.Port));
            NMEAGateway = Gateway;
            Queue<byte[]> DataStream = new Queue<byte[]>();
            ThreadPool.QueueUserWorkItem(new WaitCallback(Listen), new object[] { UDPClient, DataStream });
        }

        public static void End()
        {
            if (UDPClient != null)
            {
                UDPClient.Close();
            }
        }

        public static void Listen(Object StateInfo)
        {
            object[] infos = StateInfo as object[];
            UdpClient Listener = infos[0] as UdpClient; Queue<byte[]> DataStream = infos[1] as Queue<byte[]>;

            Listener.Connect(NMEAGateway);
            while (!Listener.Client.Connected) Thread.Sleep(1);
            ThreadPool.QueueUserWorkItem(new WaitCallback(Process), StateInfo);
            while (Listener.Client != null && Listener.Client.Connected)
            {
                try
                {
                    Task<UdpReceiveResult> r = Listener.ReceiveAsync();
                    while (!r.IsCompleted && Listener.Client.Connected) Thread.Sleep(1);
                    if (r.IsCompleted) DataStream.Enqueue(r.Result.Buffer);
                }
                catch { }
            }
        }

        public static void Process(Object StateInfo)
        {
            object[] infos = StateInfo as object[];
            UdpClient Listener = infos[0] as UdpClient; Queue<byte[]> DataStream = infos[1] as Queue<byte[]>;

            while ((Listener.Client != null && Listener.Client.Connected) || DataStream.Count > 0)
            {
                if (DataStream.Count > 0)
                {
                    string blok = "";
                    while (DataStream.Count > 0) blok += Encoding.ASCII.GetString(DataStream.Dequeue());
                    string[] sentences = blok.Replace("\r", "").Split("\n".ToCharArray());

                    for (var i = 0; i < sentences.Length; i++)
                    {
                        string[] columns = sentences[i].Split(",".ToCharArray());
                        if (columns[0].EndsWith("HDG"))
                        {
                            //$GPHDG,281.2,,,0.4,W*52
                            double H = Convert.ToDouble(columns[1], CultureInfo.InvariantCulture);
                            double D = columns[2].Length > 0 ? (Convert.ToDouble(columns[2], CultureInfo.InvariantCulture) * (columns[3] == "E" ? -1 : 1)) : 0.0f;
                            double M = columns[4].Length > 0 ? (Convert.ToDouble(columns[4], CultureInfo.InvariantCulture) * (columns[5] == "E" ? -1 : 1)) : 0.0f;
                            LastHeading = H - D - M;
                            Headings[DateTime.UtcNow] = H;
                        }
                        else if (columns[0].EndsWith("RMC"))
                        {
                            //$GNRMC,205416.117,A,5048.6054,N,00012.8202,W,000.2,359.8,160720,000.8,W,D*35
                            //0            1  2            3 4              5 6     7     8      9 10  

                            double LatD = Convert.ToDouble(columns[3].Substring(0, columns[3].IndexOf('.') - 2), CultureInfo.InvariantCulture) * (columns[4] == "S" ? -1 : 1);
                            double LatM = Convert.ToDouble(columns[3].Substring(columns[3].IndexOf('.') - 2), CultureInfo.InvariantCulture) / 60.0 * (columns[4] == "S" ? -1 : 1);
                            double LonD = Convert.ToDouble(columns[5].Substring(0, columns[5].IndexOf('.') - 2), CultureInfo.InvariantCulture) * (columns[6] == "W" ? -1 : 1);
                            double LonM = Convert.ToDouble(columns[5].Substring(columns[5].IndexOf('.') - 2), CultureInfo.InvariantCulture) / 60.0 * (columns[6] == "W" ? -1 : 1);
                            double Lat = LatD + LatM;
                            double Lon = LonD + LonM;
                            double Spd = Convert.ToDouble(columns[7], CultureInfo.InvariantCulture);
                            double Brg = Convert.ToDouble(columns[8], CultureInfo.InvariantCulture);
                            if (Spd < 25.0) Brg = double.NegativeInfinity;
                            LastLatitude = Lat; LastLongitude = Lon; LastSpeed = Spd; LastBearing = Brg;
                            Bearings[DateTime.UtcNow] = Brg;
                        }
                        LastData = DateTime.UtcNow;

                    }

                }
                Thread.Sleep(1);
            }
        }

        public static double GetHeading(DateTime bgn, DateTime end)
        {
            List<KeyValuePair<DateTime, double>> Possibles = Headings.ToList().Where(x => x.Key > bgn && x.Key < end).ToList();
            if (Possibles.Count > 0) return Possibles[0].Value;
            else return double.NegativeInfinity;
        }


    }
}
