/*
 * Element types carrying the netCDF nc_type codes 1 to 12, with Unknown at 0 as the default value.
 */
namespace GURU.Core.IO.NetCDF
{
    public enum NcType
    {
        Unknown = 0,
        Byte = 1,
        Char = 2,
        Short = 3,
        Int = 4,
        Float = 5,
        Double = 6,
        UByte = 7,
        UShort = 8,
        UInt = 9,
        Int64 = 10,
        UInt64 = 11,
        String = 12
    }
}
