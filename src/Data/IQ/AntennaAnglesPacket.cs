/*
 * Decodes one antenna-angle record from the reader after the base constructor has run with it. The
 * scan identifiers, fixed and current angles, transition, status and event flags are read in the
 * order declared, then seven reserved 32-bit words.
 */
using System;

namespace GURU.Core.Data.IQ
{
    public class AntennaAnglesPacket : IWRFPacket
    {
        private Int32 scan_mode;
        private Int32 follow_mode;
        private Int32 volume_num;
        private Int32 sweep_num;

        private float fixed_el;
        private float fixed_az;
        private float elevation;
        private float azimuth;

        private Int32 antenna_transition;
        private Int32 status;
        private Int32 event_flags;

        private Int32[] unused;

        public AntennaAnglesPacket(System.IO.BinaryReader br) : base(br)

        {
            scan_mode = br.ReadInt32();
            follow_mode = br.ReadInt32();
            volume_num = br.ReadInt32();
            sweep_num = br.ReadInt32();

            fixed_el = br.ReadSingle();
            fixed_az = br.ReadSingle();
            elevation = br.ReadSingle();
            azimuth = br.ReadSingle();

            antenna_transition = br.ReadInt32();
            status = br.ReadInt32();
            event_flags = br.ReadInt32();
            // The reserved words are read only to move the stream past them; nothing in this class
            // uses their values afterwards.
            unused = new Int32[7];
            for (int i = 0; i < unused.Length; i++)
            {
                unused[i] = br.ReadInt32();
            }


        }




    }
}
