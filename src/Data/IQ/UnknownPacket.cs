/*
 * Keeps an unrecognised packet as raw bytes: it moves the stream to the inherited Position and
 * reads Length bytes, or fewer if the stream ends first.
 */
namespace GURU.Core.Data.IQ
{
    public class UnknownPacket : IWRFPacket
    {
        private byte[] Contents;
        public UnknownPacket(System.IO.BinaryReader br) : base(br)
        {
            br.BaseStream.Position = Position;
            Contents = br.ReadBytes(Length);

        }



    }
}
