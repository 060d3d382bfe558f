using System;
using System.IO;

namespace GURU.Core.Data.IQ
{
    /// <summary>
    /// This class defines contants in the IWRF 1.65 protocol as defined here:
    /// http://www.eol.ucar.edu/rdp/pecan/documentation/software/IWRF_1_60.pdf
    /// </summary>
    public class IWRFPacket
    {
        public const int IWRF_MAX_CHAN = 4; // Max number of channels.

        // Size of radar name string is IWRF_MAX_RADAR_NAME * sizeof(char)
        // The radar name should be unique for a given radar_id.
        // For example: Darwin_CPOL.  the name_id is the radar_id/platform_id

        public const int IWRF_MAX_RADAR_NAME = 32; // Radar char name max length.
        public const int IWRF_MAX_SITE_NAME = 32; // The site name is the common 3-letter abbreviation

        public const int IWRF_MAX_SEGMENT_NAME = 32; // Max char name for SEGMENT or TRANSECT.
        public const int IWRF_MAX_PROJECT_NAME = 32;// Max char name for PROJECT name.


        // The number of fixed angles in the scheduling files. In
        // the scheduling file headers the number of fixed angles
        // is specified. This assumes 512 or less are used.  

        public const int IWRF_MAX_FIXED_ANGLES = 512; // Max number of fixed angles in task file header.
        public const int IWRF_N_TXSAMP = 512; //  The number of transmit samples in the sequence filter.
        public const int IWRF_MAX_PHASE_SEQ_LEN = 256; // Max length of the phase sequence (polarization)
        public const int IWRF_VERSION_NAME_LEN = 64; // The string length of the version name.

        public const int IWRF_UI_MAX_OPERATOR_NAME = 32; // User interface maximum number of repeat values
        public const int IWRF_UI_MAX_TASKS_PER_TASKLIST = 30; // User interface max number of tasks per task list
        public const int IWRF_UI_MAX_ERROR_MSG = 128; // Error message string length

        public const int IWRF_MAX_MOMENTS_FIELD_NAME = 32; // Size for length of field name.
        public const int IWRF_MAX_MOMENTS_FIELD_NAME_LONG = 128; // Size for length of the long name.
        public const int IWRF_MAX_MOMENTS_FIELD_NAME_STANDARD = 128; // Size for length of the standard name.
        public const int IWRF_MAX_MOMENTS_FIELD_UNITS = 16; // Size for the input radar field string.

        public const int IWRF_MISSING_INT = -9999;
        public const float IWRF_MISSING_FLOAT = -9999.0F;
        public const double IWRF_MISSING_DOUBLE = -9999.0;

        public PacketType Type;
        public int Length;
        public Int64 SequenceNumber;
        public int VersionNumber;
        public int RadarID;
        public Int64 Seconds; // seconds since 01/01/1970
        public int Nanoseconds;

        public int[] Reserved;
        public long Position;
        public DateTime Time;

        /// <summary>
        /// Reads the common 56-byte packet header in BinaryReader's little-endian order. Position
        /// keeps the offset where the header began.
        /// </summary>
        public IWRFPacket(BinaryReader br)
        {
            Position = br.BaseStream.Position;
            Type = (PacketType)br.ReadInt32();
            Length = br.ReadInt32();
            SequenceNumber = br.ReadInt64();
            VersionNumber = br.ReadInt32();
            RadarID = br.ReadInt32();
            Seconds = br.ReadInt64();
            Nanoseconds = br.ReadInt32();
            Reserved = new int[5];

            // The five reserved words are read only to advance the stream; Reserved stays all
            // zeros.
            for (int i = 0; i < Reserved.Length; i++)
            {
                br.ReadInt32();
            }

            try
            {
                // One tick is 100 ns, so 250,000,000 ns adds 2,500,000 ticks, a quarter second.
                // The result has Unspecified kind. Seconds outside DateTime's range throw and
                // leave Time at its default.
                Time = new DateTime(1970, 1, 1, 0, 0, 0).AddSeconds(Seconds).Add(new TimeSpan(Nanoseconds / 100));
            }
            catch
            {

            }
            
        }
    }

    public class SyncPacket : IWRFPacket
    {
        private int[] Magic;
        /// <summary>
        /// Reads two Int32s directly after the header.
        /// </summary>
        public SyncPacket(BinaryReader br) : base(br)
        {
            Magic = new int[2];
            Magic[0] = br.ReadInt32();
            Magic[1] = br.ReadInt32();
        }
    }

    public class VersionPacket : IWRFPacket
    {
        public int MajorVersion;
        public int MinorVersion;
        public string VersionName;
        public VersionPacket(BinaryReader br) : base(br)
        {
            MajorVersion = br.ReadInt32();
            MinorVersion = br.ReadInt32();
            // ReadChars counts characters, not bytes, and decodes with the reader's encoding, so a
            // non-ASCII name consumes more than 64 bytes. Trailing NUL padding stays in the
            // string.
            VersionName = new string(br.ReadChars(IWRF_VERSION_NAME_LEN));
        }
    }
}
