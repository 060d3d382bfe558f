/*
 * Reads an azimuth and elevation correction pair after the base constructor, then sixteen reserved
 * floats so the stream moves past the rest of the packet body.
 */
namespace GURU.Core.Data.IQ
{
    public class AntennaCorrectionPacket : IWRFPacket
    {
        private float az_correction;
        private float el_correction;

        float[] unused;
        public AntennaCorrectionPacket(System.IO.BinaryReader br) : base(br)
        {
            az_correction = br.ReadSingle();
            el_correction = br.ReadSingle();


            unused = new float[16];

            for (int i = 0; i < unused.Length; i++)
            {
                unused[i] = br.ReadSingle();
            }

        }

    }
}
