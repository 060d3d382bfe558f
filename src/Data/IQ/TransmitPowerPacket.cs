/*
 * Reads the measured transmit power for the h and v channels as two floats after the base
 * constructor, then sixteen reserved words to move past the rest of the body.
 */
using System;

namespace GURU.Core.Data.IQ
{
    public class TransmitPowerPacket : IWRFPacket
    {
        private float power_dbm_h;
        private float power_dbm_v;
        private Int32[] unused;
        public TransmitPowerPacket(System.IO.BinaryReader br) : base(br)

        {
            power_dbm_h = br.ReadSingle();
            power_dbm_v = br.ReadSingle();
            unused = new Int32[16];
            for (int i = 0; i < unused.Length; i++)
            {
                unused[i] = br.ReadInt32();
            }

        }
    }
}
