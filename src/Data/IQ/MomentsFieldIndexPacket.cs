/*
 * Decodes one entry of a moments field index after the base constructor: a fixed-width field name,
 * then id, offset and len as 32-bit integers, then five spare words, all stored as read.
 */
using System;

namespace GURU.Core.Data.IQ
{
    public class MomentsFieldIndexPacket : IWRFPacket
    {
        private String field_name;
        private Int32 id;
        private Int32 offset;
        private Int32 len;
        private Int32[] spare;

        public MomentsFieldIndexPacket(System.IO.BinaryReader br) : base(br)

        {
            field_name = new String(br.ReadChars(IWRF_MAX_MOMENTS_FIELD_NAME));
            id = br.ReadInt32();
            offset = br.ReadInt32();
            len = br.ReadInt32();
            spare = new Int32[5];
            for (int i = 0; i < spare.Length; i++)
            {
                spare[i] = br.ReadInt32();
            }
        }



    }
}
