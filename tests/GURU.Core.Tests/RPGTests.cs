/*
 * Runs the RPG time-series receiver against loopback TCP listeners that play the radars. It feeds
 * IWRF packets built with the helpers imported from IWRFPacketTests, then checks GetRPGStatus and
 * the calls that reach a RecordingApplication. RPG and Interface keep their state statically, so
 * each test first waits for earlier receiver threads to stop and registers a fresh application.
 * Before returning, each test ends the receivers and closes the radar sockets. Radar opens a
 * listener on a free port, the Begin call connects to it, and Accept takes that one connection.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using GURU.Core.Data.IQ;
using Xunit;
using static GURU.Core.Tests.IWRFPacketTests;

namespace GURU.Core.Tests
{
    public class RPGTests
    {
        static void WaitFor(Func<bool> done)
        {
            // Polls every 5 ms for up to 5 s and then asserts, so a timeout fails the test.
            var sw = Stopwatch.StartNew();
            while (!done() && sw.ElapsedMilliseconds < 5000) System.Threading.Thread.Sleep(5);
            Assert.True(done());
        }

        static (TcpListener, IPEndPoint) Radar()
        {
            // Each receiver holds a pool thread while it waits on its socket.
            System.Threading.ThreadPool.SetMinThreads(8, 8);
            // Port 0 picks a free port, and the bound endpoint is returned for RPG to connect to.
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            return (l, (IPEndPoint)l.LocalEndpoint);
        }

        static Socket Accept(TcpListener l)
        {
            var t = l.AcceptSocketAsync();
            Assert.True(t.Wait(5000));
            // The listener is stopped once the single receiver has connected.
            l.Stop();
            return t.Result;
        }

        static void EndAndWait(params Socket[] radars)
        {
            RPG.End();
            // The receivers sit in Receive until the radar closes its side.
            foreach (var s in radars) s.Close();
            WaitFor(() => !RPG.GetRPGThreadStatus());
        }

        [Fact]
        public void SingleReceiverRoutesPacketsToStatusAndApplication()
        {
            // Receivers left over from an earlier test must be gone before RPG starts again.
            WaitFor(() => !RPG.GetRPGThreadStatus());
            var app = new RecordingApplication();
            Interface.Initialize(app);
            // The flag is static, so it is turned on only for this test and cleared in finally.
            RPG.RPG_solar_observation = true;
            Socket radar = null;
            try
            {
                var (l, ep) = Radar();
                RPG.BeginSingle(ep, TimeSeriesFormat.IWRF_TS);
                radar = Accept(l);
                var stream = new[] {
                    Pkt(PacketType.TSProcessing, 256, (64, 2), (72, 1000f), (76, 800f), (92, 150f), (96, 75f)),
                    Status(StatusXml("9.4e9", "2026-03-20T12:00:00")),
                    Pkt(PacketType.PlatformGeoreference, 256, (64, 0.4f), (68, 0.01f), (136, -97.5), (144, 35.25)),
                    // One SI16 channel of gates (30,40) and (60,80): mean magnitude 75.
                    Pkt(PacketType.PulseHeader, 264, (24, Secs + 1), (64, 1), (88, 2.5f), (92, 181.25f), (104, 0.5f), (108, 2), (112, 1),
                        (116, 2), (204, 1f), (256, new short[] { 30, 40, 60, 80 })),
                    Pkt(PacketType.BurstHeader, 136, (24, Secs + 2), (56, 99L), (64, 2), (72, 2), (76, 0.5f), (128, new short[] { 2, 4, 6, 8 })),
                }.SelectMany(b => b).ToArray();
                // Stray bytes reach the receiver on their own before the packets.
                radar.Send(new byte[10]);
                System.Threading.Thread.Sleep(50);
                radar.Send(stream);
                // The burst is the last packet in the stream, so once it reaches the application
                // the earlier packets have been handled.
                WaitFor(() => app.Bursts.Count == 1);

                var st = RPG.GetRPGStatus();
                Assert.True(st.TCP_connected);
                Assert.Equal((150f, 75f, 2), (st.LastRTFG, st.LastGateSize, st.LastPRFMode));
                // The 1000 and 800 in the processing packet read as 0.001 s and 0.0008 s.
                Assert.Equal(0.001, st.LastPRT1, 9);
                Assert.Equal(0.0008, st.LastPRT2, 9);
                // 120000 equals 3e8 × 0.0008 / 2, the range of the shorter period.
                Assert.Equal(120000, st.LastRange, 0);
                // The expected Nyquist value is the wavelength 3e8 / 9.4e9 divided by four times
                // the period difference 0.001 - 0.0008 = 0.0002 s.
                Assert.Equal(3e8 / 9.4e9 / (4 * 0.0002), st.LastNyquist, 3);
                Assert.Equal((35.25, -97.5), (st.LastLatitude, st.LastLongitude));
                // The 0.4f altitude in the georeference packet comes out as 400.
                Assert.Equal(400f, st.LastAltitudeMSL, 3);
                Assert.Equal((9.4e9f, "2026-03-20T12:00:00"), (st.LastFrequencyGHz_0, st.LastStatusTime));
                Assert.Equal((181.25f, 2.5f, 1, 0.5f, 2, 99L), (st.LastAzimuth, st.LastElevation, st.LastScan, st.LastPulseWidth, st.LastNGates, st.Pulse_Sequence));
                // The burst header's time, Stamp plus 2 s, is the latest packet time.
                Assert.Equal(Stamp.AddSeconds(2), st.LastPacketTime);
                Assert.Equal(10 * Math.Log10(75), st.SolarPeak0, 4);

                var (time, channel, az, peak) = app.SolarObservations.Single();
                // The observation takes the pulse's time and azimuth, on channel 0.
                Assert.Equal((Stamp.AddSeconds(1), (byte)0, 181.25f), (time, channel, az));
                Assert.Equal(10 * Math.Log10(75), peak, 4);
                Assert.Equal((byte)0, app.Bursts.Single().Item1);
                Assert.Equal(new[] { 1f, 2f, 3f, 4f }, app.Bursts.Single().Item2);

                // The radar closing its side ends the receiver without End.
                radar.Close();
                // The TCP status drops once the receiver sees the close; End is still called
                // afterwards to stop the rest and wait for the thread.
                WaitFor(() => !RPG.GetRPGTCPStatus());
                EndAndWait(radar);
                // After ending, neither the TCP part nor the router part reports running.
                Assert.False(RPG.GetRPGTCPStatus() || RPG.GetRPGRouterStatus());
            }
            finally
            {
                RPG.RPG_solar_observation = false;
                RPG.End();
                // Closing again in finally covers an assert that fails before the socket is
                // closed.
                radar?.Close();
            }
        }

        [Fact]
        public void DualReceiverKeepsEachChannelsFrequency()
        {
            WaitFor(() => !RPG.GetRPGThreadStatus());
            Interface.Initialize(new RecordingApplication());
            var (l0, ep0) = Radar();
            var (l1, ep1) = Radar();
            // BeginDual connects one receiver to each endpoint in order, so a serves channel 0 and
            // b serves channel 1.
            RPG.BeginDual(new[] { ep0, ep1 }, TimeSeriesFormat.IWRF_TS);
            var a = Accept(l0);
            var b = Accept(l1);
            a.Send(Status(StatusXml("5.6e9")));
            b.Send(Status(StatusXml("5.7e9")));
            // Waiting on the static fields and then reading the snapshot shows that each channel
            // keeps its own frequency, rather than the latest one overwriting both.
            WaitFor(() => RPG.RPG_last_freq_ghz_0 == 5.6e9f && RPG.RPG_last_freq_ghz_1 == 5.7e9f);
            var st = RPG.GetRPGStatus();
            Assert.Equal((5.6e9f, 5.7e9f), (st.LastFrequencyGHz_0, st.LastFrequencyGHz_1));
            EndAndWait(a, b);
        }
    }
}
