namespace GURU.Core.IO.Compression
{
    /// <summary>
    /// PK is zero, so a default value reads as PK, not Unknown.
    /// </summary>
    public enum CompressionType
    {
        PK
      , GZip
      , LZW
      , BZip
      , Unknown
    }
} // namespace GURU.Core.IO.Compression
