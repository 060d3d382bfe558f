/*
 * Decodes a sweep and volume event notice after the base constructor. Four start and end markers,
 * the scan identifiers, a cause code and the current fixed angle are read in stream order, then
 * eight reserved words.
 */
using System;
using GURU.Core.Data.IQ.IWRF;

namespace GURU.Core.Data.IQ
{
    public class EventNoticePacket : IWRFPacket
    {
        private Int32 start_of_sweep;
        private Int32 end_of_sweep;
        private Int32 start_of_volume;
        private Int32 end_of_volume;
        private Int32 scan_mode;
        private Int32 follow_mode;
        private Int32 volume_num;
        private Int32 sweep_num;
        private EventCause cause;
        private float current_fixed_angle;
        private Int32[] unused;

        public EventNoticePacket(System.IO.BinaryReader br) : base(br)

        {
            start_of_sweep = br.ReadInt32();
            end_of_sweep = br.ReadInt32();
            start_of_volume = br.ReadInt32();
            end_of_volume = br.ReadInt32();
            scan_mode = br.ReadInt32();
            follow_mode = br.ReadInt32();
            volume_num = br.ReadInt32();
            sweep_num = br.ReadInt32();
            // The cause is cast from the raw integer without validation, so a value that matches
            // no named EventCause member is kept as it is.
            cause = (EventCause)br.ReadInt32();
            current_fixed_angle = br.ReadSingle();
            unused = new Int32[8];
            for (int i = 0; i < unused.Length; i++)
            {
                unused[i] = br.ReadInt32();
            }


        }



    }
}
