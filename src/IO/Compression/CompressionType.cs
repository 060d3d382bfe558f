/*
 * Compression kinds numbered implicitly, so PK is 0 and is the default.
 */
namespace GURU.Core.IO.Compression
{
    public enum CompressionType
    {
        PK,
        GZip,
        LZW,
        BZip,
        Unknown
    }
}
