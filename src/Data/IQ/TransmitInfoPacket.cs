/*
 * Decodes transmitter state after the base constructor: two enable flags, the receive,
 * polarization, phase, PRF and pulse modes cast from integers, two PRTs in microseconds and nine
 * reserved floats, all in stream order.
 */
using System;
using GURU.Core.Data.IQ.IWRF;

namespace GURU.Core.Data.IQ
{
    public class TransmitInfoPacket : IWRFPacket
    {
        private Int32 xmit_0_enabled;
        private Int32 xmit_1_enabled;
        private TransmitReceiveMode xmit_rcv_mode;
        private PolarizationMode pol_mode;
        private TransmitPhaseMode xmit_phase_mode;
        private PRFMode prf_mode;
        private PulseType pulse_type;
        private float prt_usec;
        private float prt2_usec;
        private float[] unused;

        public TransmitInfoPacket(System.IO.BinaryReader br) : base(br)

        {
            xmit_0_enabled = br.ReadInt32();
            xmit_1_enabled = br.ReadInt32();
            // The order here differs from TimeSeriesProcessingPacket, because pol_mode is read
            // second; reusing that class's read order would assign these values to the wrong
            // fields.
            xmit_rcv_mode = (TransmitReceiveMode) br.ReadInt32();
            pol_mode = (PolarizationMode) br.ReadInt32();
            xmit_phase_mode = (TransmitPhaseMode)br.ReadInt32();
            prf_mode = (PRFMode)br.ReadInt32();
            pulse_type = (PulseType)br.ReadInt32();
            prt_usec = br.ReadSingle();
            prt2_usec = br.ReadSingle();

            unused = new float[9];
            for (int i = 0; i < unused.Length; i++)
            {
                unused[i] = br.ReadSingle();
            }


        }
    }
}
