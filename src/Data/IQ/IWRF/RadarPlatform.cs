/*
 * Platform kinds run from NOT_SET at 0 through AIRCRAFT at 4, and LAST takes 5.
 */
namespace GURU.Core.Data.IQ.IWRF
{
    // type of radar platform
    public enum RadarPlatform
    {
        IWRF_RADAR_PLATFORM_NOT_SET = 0,
        IWRF_RADAR_PLATFORM_FIXED,
        IWRF_RADAR_PLATFORM_VEHICLE,
        IWRF_RADAR_PLATFORM_SHIP,
        IWRF_RADAR_PLATFORM_AIRCRAFT,
        IWRF_RADAR_PLATFORM_LAST
    }
}
