/*
 * Decodes a phase-code sequence. Each PhaseSample pairs an h and a v phase, and the packet reads a
 * length, a spare word, a fixed table of IWRF_MAX_PHASE_SEQ_LEN pairs and eight reserved floats.
 */
using System;

namespace GURU.Core.Data.IQ
{
    public class PhaseSample
    {
        private float phase_deg_h;
        private float phase_deg_v;

        public PhaseSample(float h, float v)
        {
            phase_deg_h = h;
            phase_deg_v = v;
        }
   
    }

    public class PhaseCodePacket : IWRFPacket
    {
        private Int32 seq_length;
        private Int32 spare;
        private PhaseSample[] phase;
        private float[] unused;

        public PhaseCodePacket(System.IO.BinaryReader br) : base(br)

        {
            seq_length = br.ReadInt32();
            spare = br.ReadInt32();
            phase = new PhaseSample[IWRF_MAX_PHASE_SEQ_LEN];
            // Every slot is read whatever seq_length says, so the stream position afterwards never
            // depends on it; C# evaluates arguments left to right, so h is read before v.
            for (int i = 0; i < phase.Length; i++)
            {
                phase[i] = new PhaseSample(br.ReadSingle(),br.ReadSingle());
            }
            unused = new float[8];
            for (int i = 0; i < unused.Length; i++)
            {
                unused[i] = br.ReadSingle();
            }


        }



    }
}
