/*
 * Drives NMEA's UDP receiver with real loopback datagrams and checks its static Last* values and
 * GetHeading. Begin resets those statics, finds a free port, starts NMEA on it, and takes NMEA's
 * private UDPClient by reflection to act as the gateway. Each test stops the receiver with
 * NMEA.End in a finally block. Sentences are handled asynchronously, so the tests send a batch and
 * poll with Wait until a chosen value changes. The last sentence in each batch acts as the marker
 * that everything before it has been handled.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using GURU.Core.Data.Georeference;
using Xunit;

namespace GURU.Core.Tests
{
    public class NMEATests
    {
        /// <summary>
        /// Polls every 2 ms for up to 5 s and returns the condition's final value, so a timeout
        /// shows up as a failed assert.
        /// </summary>
        static bool Wait(Func<bool> condition)
        {
            var until = DateTime.UtcNow.AddSeconds(5);
            while (!condition() && DateTime.UtcNow < until) Thread.Sleep(2);
            return condition();
        }

        // The receiver connects to the gateway on the gateway's own port, so the gateway's datagrams
        // are played through the receiver's socket: one sent to its connected peer comes back to it.
        static UdpClient Begin()
        {
            // The statics outlive each test, so they are reset to NegativeInfinity and 0;
            // otherwise values from an earlier test could satisfy the waits below.
            NMEA.LastHeading = NMEA.LastBearing = NMEA.LastLatitude = NMEA.LastLongitude = double.NegativeInfinity;
            NMEA.LastSpeed = 0;
            int port;
            // Binding to port 0 lets the OS choose a free port, and the probe is disposed so that
            // NMEA can bind that port.
            using (var probe = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0))) port = ((IPEndPoint)probe.Client.LocalEndPoint).Port;
            NMEA.Begin(new IPEndPoint(IPAddress.Loopback, port));
            // The lookup depends on the private static field being named UDPClient; under any
            // other name GetField returns null and the test fails.
            var client = (UdpClient)typeof(NMEA).GetField("UDPClient", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            // Sending before the client is connected would leave the datagram without a peer.
            Assert.True(Wait(() => client.Client.Connected));
            return client;
        }

        /// <summary>
        /// ASCII gives one byte per character, so text.Length is the datagram length.
        /// </summary>
        static void Send(UdpClient gateway, string text) => gateway.Send(Encoding.ASCII.GetBytes(text), text.Length);

        [Fact]
        public void SentencesFromTheGatewaySetHeadingPositionSpeedAndBearing()
        {
            var gateway = Begin();
            try
            {
                // Heading 100 with deviation 2 E and variation 3 W gives 100 + 2 - 3 = 99.
                // Latitude 33°51.5' S and longitude 151°12.6' W come out negative in decimal
                // degrees.
                Send(gateway, "$HCHDG,100.0,2.0,E,3.0,W\r\n$GPRMC,123520,A,3351.500,S,15112.600,W,030.0,184.4,230394,,*00\r\n");
                // Speed comes from the second sentence, so waiting on it also covers the heading
                // sentence before it.
                Assert.True(Wait(() => NMEA.LastSpeed == 30));
                Assert.Equal(99, NMEA.LastHeading, 9);
                Assert.Equal(-(33 + 51.5 / 60), NMEA.LastLatitude, 9);
                Assert.Equal(-(151 + 12.6 / 60), NMEA.LastLongitude, 9);
                Assert.Equal(184.4, NMEA.LastBearing);

                DateTime mid = DateTime.UtcNow;
                // Empty deviation and variation fields leave the heading at 200, and lines may end
                // with a bare newline.
                Send(gateway, "$HCHDG,200,,,,\n$GPRMC,123519,A,4807.038,N,01131.000,E,022.4,084.4,230394,003.1,W*6A\n");
                Assert.True(Wait(() => NMEA.LastSpeed == 22.4));
                Assert.Equal(200, NMEA.LastHeading);
                Assert.Equal(48 + 7.038 / 60, NMEA.LastLatitude, 9);
                Assert.Equal(11 + 31.0 / 60, NMEA.LastLongitude, 9);
                Assert.Equal(double.NegativeInfinity, NMEA.LastBearing);
                // mid is taken before sending, so the 200 heading falls in the window from mid to
                // one second ahead. Windows an hour back, or starting in the future, hold no
                // heading and give NegativeInfinity.
                Assert.Equal(200, NMEA.GetHeading(mid, DateTime.UtcNow.AddSeconds(1)));
                Assert.Equal(double.NegativeInfinity, NMEA.GetHeading(mid.AddHours(-1), mid.AddMinutes(-59)));
                Assert.Equal(double.NegativeInfinity, NMEA.GetHeading(DateTime.UtcNow.AddSeconds(1), DateTime.UtcNow.AddHours(1)));

                // the checksum is not part of the last field, so East variation stays East
                Send(gateway, "$HCHDG,45.0,2.0,E,3.0,E*72\r\n");
                Assert.True(Wait(() => NMEA.LastHeading != 200));
                // 45 + 2 + 3 = 50, since both corrections are East and are added.
                Assert.Equal(50, NMEA.LastHeading, 9);
            }
            finally { NMEA.End(); }
        }

        [Fact]
        public void MalformedSentencesChangeNothing()
        {
            var gateway = Begin();
            try
            {
                Send(gateway, "$GPRMC,123519,A,4807.038,N,01131.000,E,030.0,084.4\n");
                // This RMC has only nine fields yet still sets speed and bearing, which gives a
                // baseline that the malformed lines must leave alone.
                Assert.True(Wait(() => NMEA.LastSpeed == 30 && NMEA.LastBearing == 84.4));
                DateTime mid = DateTime.UtcNow;
                // Each of these must be ignored: too few fields, a non-numeric heading or
                // deviation, a short RMC, an empty latitude, a non-numeric speed, and a longitude
                // of 1.0. The final $HCHDG,250 marks the end of the batch.
                Send(gateway, "$HCHDG,100\n$HCHDG,x,,,,\n$HCHDG,100,bad,E,,\n$GPRMC,1\n$GPRMC,1,A,,N,01131.000,E,30.0,90.0\n"
                    + "$GPRMC,1,A,4807.038,N,01131.000,E,fast,90.0\n$GPRMC,1,A,4807.038,N,1.0,E,30.0,90.0\n$HCHDG,250,,,,\n");
                Assert.True(Wait(() => NMEA.LastHeading == 250));
                Assert.Equal(250, NMEA.GetHeading(mid, DateTime.UtcNow.AddSeconds(1)));
                // Position, speed and bearing still hold the baseline values.
                Assert.Equal(48 + 7.038 / 60, NMEA.LastLatitude, 9);
                Assert.Equal(11 + 31.0 / 60, NMEA.LastLongitude, 9);
                Assert.Equal(30, NMEA.LastSpeed);
                Assert.Equal(84.4, NMEA.LastBearing);
            }
            finally { NMEA.End(); }
        }
    }
}
