/*
 * Reads only a sample count and a channel count plus six reserved words after the base
 * constructor; this constructor reads no sample data.
 */
using System;

namespace GURU.Core.Data.IQ
{
    public class TransmitSampleV2Packet : IWRFPacket
    {

        private Int32 n_samples;
        private Int32 n_channels;
        private Int32[] unused;

        public TransmitSampleV2Packet(System.IO.BinaryReader br) : base(br)
        {
            n_samples = br.ReadInt32();
            n_channels = br.ReadInt32();

            unused = new Int32[6];
            for (int i = 0; i < unused.Length; i++)
            {
                unused[i] = br.ReadInt32();
            }


        }



    }
}
