/*
 * netCDF file formats numbered implicitly, so Classic is 0 and is the default.
 */
namespace GURU.Core.IO.NetCDF
{
    public enum NcFormat
    {
        Classic,
        Offset64,
        Data64,
        NetCDF4
    }
}
