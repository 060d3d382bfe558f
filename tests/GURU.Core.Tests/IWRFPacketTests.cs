/*
 * Checks the IWRF packet classes by building packets byte by byte with Pkt and decoding them from
 * a BinaryReader. Every packet starts with the same header, so the tests assert the header fields
 * and that the constructor leaves the reader exactly Length bytes past the packet's start. Further
 * tests cover the fixed-size records, burst and pulse IQ samples in each encoding with their
 * bounds checks, and the status XML frequency. They also cover unknown types kept as raw bytes and
 * the arithmetic of IQSample.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Xml;
using GURU.Core.Data.IQ;
using GURU.Core.Data.IQ.IWRF;
using Xunit;
using PacketType = GURU.Core.Data.IQ.PacketType;

namespace GURU.Core.Tests
{
    public class IWRFPacketTests
    {
        public const long Secs = 1700000000;
        /// <summary>
        /// Secs plus the 250000000 ns that Pkt writes, as a DateTime: 2500000 ticks of 100 ns make
        /// the quarter second.
        /// </summary>
        public static readonly DateTime Stamp = new DateTime(2023, 11, 14, 22, 13, 20).AddTicks(2500000);

        /// <summary>A zeroed packet of size bytes in the IWRF layout: header (Length = size), then each value at its byte offset.</summary>
        public static byte[] Pkt(PacketType type, int size, params (int At, object V)[] fields)
        {
            // The MemoryStream over b cannot grow, so a field written past size throws.
            var b = new byte[size];
            var w = new BinaryWriter(new MemoryStream(b));
            // The header goes first: type at 0, length at 4, sequence 42 at 8, version 1 at 16,
            // radar 7 at 20, seconds at 24 and nanoseconds at 32. Fields are written after it, so
            // one at the same offset overwrites a header value.
            foreach (var (at, v) in new (int, object)[] { (0, (int)type), (4, size), (8, 42L), (16, 1), (20, 7), (24, Secs), (32, 250000000) }.Concat(fields))
            {
                w.Seek(at, SeekOrigin.Begin);
                // Arrays are written element after element from the given offset; values of types
                // not listed below write nothing.
                foreach (var x in v as Array ?? new[] { v })
                    switch (x)
                    {
                        case int i: w.Write(i); break;
                        case long l: w.Write(l); break;
                        case short s: w.Write(s); break;
                        case float f: w.Write(f); break;
                        case double d: w.Write(d); break;
                        // Strings go in as raw ASCII bytes with no length prefix, unlike
                        // BinaryWriter.Write(string).
                        case string s: w.Write(Encoding.ASCII.GetBytes(s)); break;
                        case byte y: w.Write(y); break;
                    }
            }
            return b;
        }

        static T Decode<T>(byte[] b, Func<BinaryReader, T> make) where T : IWRFPacket
        {
            var r = new BinaryReader(new MemoryStream(b));
            var p = make(r);
            // The stream starts at 0, so its position after decoding must equal the packet's own
            // Length.
            Assert.Equal(p.Length, r.BaseStream.Position);
            return p;
        }

        [Fact]
        public void FixedRecordsDecodeTheHeaderAndTheirFieldsAndEndAtTheirLength()
        {
            var fixedRecords = new (PacketType T, int Size, Func<BinaryReader, IWRFPacket> New, (int, object)[] F)[] {
                (PacketType.Sync, 64, r => new SyncPacket(r), new (int, object)[0]),
                (PacketType.Version, 128, r => new VersionPacket(r), new (int, object)[] { (56, 1), (60, 65), (64, "v1.65") }),
                (PacketType.RadarInfo, 256, r => new RadarInfoPacket(r), new (int, object)[] { (72, 1.5f), (76, 2.5f), (84, 40f), (88, 41f) }),
                (PacketType.ScanSegment, 4096, r => new ScanSegmentPacket(r), new (int, object)[0]),
                (PacketType.AntennaCorrection, 128, r => new AntennaCorrectionPacket(r), new (int, object)[0]),
                (PacketType.TSProcessing, 256, r => new TimeSeriesProcessingPacket(r),
                    new (int, object)[] { (56, 1), (64, 2), (72, 1000f), (76, 800f), (88, 0.5f), (96, 75f), (128, 4), (160, 600f), (164, 500f) }),
                (PacketType.TransmitPower, 128, r => new TransmitPowerPacket(r), new (int, object)[0]),
                (PacketType.TransmitSample, 8192, r => new TransmitSamplePacket(r), new (int, object)[0]),
                (PacketType.TransmitSampleV2, 88, r => new TransmitSampleV2Packet(r), new (int, object)[0]),
                (PacketType.AntennaAngles, 128, r => new AntennaAnglesPacket(r), new (int, object)[0]),
                (PacketType.Calibration, 512, r => new CalibrationPacket(r), new (int, object)[0]),
                (PacketType.EventNotice, 128, r => new EventNoticePacket(r), new (int, object)[0]),
                (PacketType.PhaseCode, 2144, r => new PhaseCodePacket(r), new (int, object)[0]),
                (PacketType.TransmitInfo, 128, r => new TransmitInfoPacket(r), new (int, object)[0]),
                (PacketType.MomentsFieldHeader, 512, r => new MomentsFieldHeaderPacket(r), new (int, object)[0]),
                (PacketType.MomentsRayHeader, 256, r => new MomentsRayHeaderPacket(r), new (int, object)[0]),
                (PacketType.MomentsFieldIndex, 120, r => new MomentsFieldIndexPacket(r), new (int, object)[0]),
                (PacketType.PlatformGeoreference, 256, r => new PlatformGeoreferencePacket(r), new (int, object)[0]),
                (PacketType.GeoreferenceCorrection, 256, r => new GeoreferenceCorrectionPacket(r), new (int, object)[0]),
            };
            // All records are written back to back, so each constructor must start where the last
            // one stopped and consume exactly its size.
            var ms = new MemoryStream();
            foreach (var x in fixedRecords) ms.Write(Pkt(x.T, x.Size, x.F));
            ms.Position = 0;
            var br = new BinaryReader(ms);
            var ps = new List<IWRFPacket>();
            foreach (var x in fixedRecords)
            {
                long start = ms.Position;
                var p = x.New(br);
                Assert.Equal((x.T, x.Size, 42L, 1, 7, Secs, 250000000, start, Stamp),
                    (p.Type, p.Length, p.SequenceNumber, p.VersionNumber, p.RadarID, p.Seconds, p.Nanoseconds, p.Position, p.Time));
                Assert.Equal(start + x.Size, ms.Position);
                ps.Add(p);
            }

            // Indexes follow the table order: 1 is Version, 2 is RadarInfo and 5 is TSProcessing.
            var v = (VersionPacket)ps[1];
            // The name field is wider than "v1.65" and padded with zeros, hence TrimEnd.
            Assert.Equal((1, 65, "v1.65"), (v.MajorVersion, v.MinorVersion, v.VersionName.TrimEnd('\0')));
            var ri = (RadarInfoPacket)ps[2];
            Assert.Equal((1.5f, 2.5f, 40f, 41f), (ri.beamwidth_deg_h, ri.beamwidth_deg_v, ri.nominal_gain_ant_db_h, ri.nominal_gain_ant_db_v));
            var ts = (TimeSeriesProcessingPacket)ps[5];
            // The ints 1, 2 and 4 written at offsets 56, 64 and 128 read back as these enum
            // members.
            Assert.Equal((TransmitReceiveMode.IWRF_SINGLE_POL, PRFMode.IWRF_PRF_MODE_STAGGERED_2_3, PolarizationMode.IWRF_POL_MODE_HV_SIM),
                (ts.xmit_rcv_mode, ts.prf_mode, ts.pol_mode));
            Assert.Equal((1000f, 800f, 0.5f, 75f, 600f, 500f), (ts.prt_usec, ts.prt2_usec, ts.pulse_width_us, ts.gate_spacing_m, ts.prt3_usec, ts.prt4_usec));

            // Seconds outside DateTime's range leave Time at its default.
            Assert.Equal(default, Decode(Pkt(PacketType.Sync, 64, (24, long.MaxValue)), r => new SyncPacket(r)).Time);
        }

        static readonly IQEncoding[] Encodings = { IQEncoding.IWRF_IQ_ENCODING_FL32, IQEncoding.IWRF_IQ_ENCODING_SCALED_SI16,
            IQEncoding.IWRF_IQ_ENCODING_SCALED_SI32, IQEncoding.IWRF_IQ_ENCODING_DBM_PHASE_SI16 };
        /// <summary>
        /// Four I/Q pairs; 8192 and -16384 still fit a short, so every encoding can hold them.
        /// </summary>
        static readonly int[] Raw = { 10, 8192, -20, -16384, 30, 4, 40, 0 };

        /// <summary>
        /// The two 16-bit encodings use two-byte shorts; FL32 and SCALED_SI32 use four bytes.
        /// </summary>
        static (object Data, int Width) Samples(IQEncoding e) => e switch
        {
            IQEncoding.IWRF_IQ_ENCODING_FL32 => (Raw.Select(x => (float)x).ToArray(), 4),
            IQEncoding.IWRF_IQ_ENCODING_SCALED_SI32 => (Raw, 4),
            _ => (Raw.Select(x => (short)x).ToArray(), 2),
        };

        static void AssertSamples(IQEncoding e, IEnumerable<IQSample> got)
        {
            // Scaled encodings give raw * 0.5 + 1, from the scale and offset that Burst and Pulse
            // write, and DBM_PHASE_SI16 turns Q into degrees: the pair (10, 8192) gives I 6 and Q
            // 45 there, but Q 4097 under SCALED_SI16.
            var expected = Enumerable.Range(0, 4).Select(k => e == IQEncoding.IWRF_IQ_ENCODING_FL32 ? ((float)Raw[2 * k], (float)Raw[2 * k + 1])
                : (Raw[2 * k] * 0.5f + 1, e == IQEncoding.IWRF_IQ_ENCODING_DBM_PHASE_SI16 ? Raw[2 * k + 1] * 360f / 65536f : Raw[2 * k + 1] * 0.5f + 1));
            Assert.Equal(expected, got.Select(s => (s.I, s.Q)));
        }

        static byte[] Burst(IQEncoding e, int n)
        {
            var (data, width) = Samples(e);
            // 128 header bytes plus four pairs; n is the sample count, followed by the encoding,
            // scale 0.5 and offset 1, with power, frequency, sampling frequency and pulse width at
            // 84, 92, 96 and 108.
            return Pkt(PacketType.BurstHeader, 128 + 8 * width, (64, n), (72, (int)e), (76, 0.5f), (80, 1f),
                (84, -3f), (92, 9.4e9f), (96, 60e6f), (108, 1e-6f), (128, data));
        }

        static byte[] Pulse(IQEncoding e, int channels)
        {
            var (data, width) = Samples(e);
            // 256 header bytes plus the same four pairs; 108 holds the gate count, 112 the channel
            // count, 116 the encoding, 204 and 208 the scale and offset, and 212 the burst gate
            // count.
            return Pkt(PacketType.PulseHeader, 256 + 8 * width, (80, 0.5f), (84, 90f), (88, 2.5f), (92, 181.25f),
                (96, 0.001f), (100, 0.0008f), (108, 1), (112, channels), (116, (int)e), (204, 0.5f), (208, 1f), (212, 1), (256, data));
        }

        [Fact]
        public void BurstAndPulseSamplesDecodeForEachEncodingAndBadCountsOrEncodingsAreRejected()
        {
            foreach (var e in Encodings)
            {
                var b = Decode(Burst(e, 4), r => new BurstHeaderPacket(r));
                Assert.Equal((PacketType.BurstHeader, -3f, 9.4e9f, 60e6f, 1e-6f), (b.Type, b.power_dbm, b.freq_hz, b.sampling_freq_hz, b.pulse_width_sec));
                AssertSamples(e, b.IQData);

                // Two channels of one gate and one burst gate; all of channel 0 comes before channel 1.
                var p = Decode(Pulse(e, 2), r => new PulsePacket(r));
                Assert.Equal((0.5f, 90f, 2.5f, 181.25f, 0.001f, 0.0008f, 1), (p.fixed_el, p.fixed_az, p.elevation, p.azimuth, p.prt, p.prt_next, p.n_gates));
                // Each channel holds one gate plus one burst gate, so two channels take two
                // samples each and use all eight values.
                Assert.Equal(new[] { 2, 2 }, p.IQData.Select(c => c.Length));
                AssertSamples(e, p.IQData.SelectMany(c => c));
                // Every sample carries the packet's prt, 0.001 s.
                Assert.All(p.IQData.SelectMany(c => c), s => Assert.Equal(0.001f, (float)s.PRTSecs));
            }

            var si16 = IQEncoding.IWRF_IQ_ENCODING_SCALED_SI16;
            // At least four bytes a sample: 144 bytes hold no more than 36 samples.
            Assert.Throws<InvalidDataException>(() => Decode(Burst(si16, 37), r => new BurstHeaderPacket(r)));
            Assert.Throws<InvalidDataException>(() => Decode(Burst(si16, -1), r => new BurstHeaderPacket(r)));
            // 35 channels of two samples need 70, but a 272-byte packet allows at most 68 at four
            // bytes a sample.
            Assert.Throws<InvalidDataException>(() => Decode(Pulse(si16, 35), r => new PulsePacket(r)));
            // An encoding outside the four above and a value cast from 99 both throw
            // NotSupportedException.
            Assert.Throws<NotSupportedException>(() => Decode(Burst(IQEncoding.IWRF_IQ_ENCODING_SIGMET_FL16, 4), r => new BurstHeaderPacket(r)));
            Assert.Throws<NotSupportedException>(() => Decode(Pulse((IQEncoding)99, 1), r => new PulsePacket(r)));
        }

        /// <summary>
        /// The packet length is 128 plus the XML and its trailing newline; the length at 56 is that
        /// same count unless a test passes another.
        /// </summary>
        public static byte[] Status(string xml, int length = 0) =>
            Pkt(PacketType.StatusXML, 128 + xml.Length + 1, (56, length > 0 ? length : xml.Length + 1), (128, xml + "\n"));

        public static string StatusXml(string freq, string time = "12:00:00") =>
            "<DowStatus><Time>" + time + "</Time><TransmitterStatus><RfFreqHz>" + freq + "</RfFreqHz></TransmitterStatus></DowStatus>";

        [Fact]
        public void StatusXMLGivesTheMeasuredFrequencyOrNegativeInfinity()
        {
            // The frequency comes from TransmitterStatus/RfFreqHz; without that element, or with
            // text that is not a number, it is negative infinity.
            Assert.Equal(9.41e9, Decode(Status(StatusXml("9.41e9")), r => new StatusXMLPacket(r)).MeasuredFrequency);
            Assert.Equal(double.NegativeInfinity, Decode(Status("<DowStatus><Time>1</Time></DowStatus>"), r => new StatusXMLPacket(r)).MeasuredFrequency);
            Assert.Equal(double.NegativeInfinity, Decode(Status(StatusXml("fast")), r => new StatusXMLPacket(r)).MeasuredFrequency);
            // A declared XML length of 9999 runs past the packet and is rejected, while unclosed
            // XML fails in the XML parser itself.
            Assert.Throws<InvalidDataException>(() => Decode(Status(StatusXml("1"), 9999), r => new StatusXMLPacket(r)));
            Assert.Throws<XmlException>(() => Decode(Status("<DowStatus>"), r => new StatusXMLPacket(r)));
        }

        [Fact]
        public void UnknownPacketKeepsItsWholeBytesFromTheHeader()
        {
            var b = Pkt((PacketType)0x77770099, 70, (56, "payload"));
            // Two filler bytes before the packet show that Position records where the packet
            // starts in the stream, not 0.
            var r = new BinaryReader(new MemoryStream(new byte[] { 9, 9 }.Concat(b).ToArray()));
            r.ReadBytes(2);
            var p = new UnknownPacket(r);
            // 2 + 70 bytes puts the reader at 72.
            Assert.Equal(((PacketType)0x77770099, 2L, 72L), (p.Type, p.Position, r.BaseStream.Position));
            // The private Contents field holds all 70 bytes, header included.
            Assert.Equal(b, typeof(UnknownPacket).GetField("Contents", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(p));
        }

        [Fact]
        public void IQSampleGivesAmplitudePhaseAndComplexProduct()
        {
            var s = new IQSample(3f, 4f);
            // A is the magnitude: sqrt(3 * 3 + 4 * 4) = 5.
            Assert.Equal(5.0, s.A);
            Assert.Equal(Math.Atan(4.0 / 3), s.P, 6);
            // P follows the quadrant of (I, Q) as atan2 does: (-1, -1) gives -3π/4 and (0, 2)
            // gives π/2.
            Assert.Equal(-3 * Math.PI / 4, new IQSample(-1.0, -1.0).P, 12);
            Assert.Equal(Math.PI - Math.Atan(4.0 / 3), new IQSample(-3f, 4f).P, 6);
            Assert.Equal(Math.PI / 2, new IQSample(0f, 2f).P, 12);

            var a = new IQSample(1f, 2f) { PRTSecs = 0.001 };
            // MultiplyBy is the complex product: (1 + 2i)(3 + 4i) = 3 + 4i + 6i - 8 = -5 + 10i,
            // with magnitude sqrt(125).
            var c = a.MultiplyBy(new IQSample(3f, 4f));
            // The product's PRTSecs is 0, not a's 0.001, and a itself is left unchanged.
            Assert.Equal((-5f, 10f, Math.Sqrt(125), 0.0), (c.I, c.Q, c.A, c.PRTSecs));
            Assert.Equal((1f, 2f), (a.I, a.Q));
        }
    }
}
