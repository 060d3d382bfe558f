/*
 * Names the calibration kinds, with NOT_SET pinned to 0 so default(CalibrationType) reads as unset
 * and the rest count up to LAST at 10.
 */
namespace GURU.Core.Data.IQ.IWRF
{
    public enum CalibrationType
    {
        IWRF_CAL_TYPE_NOT_SET = 0,
        IWRF_CAL_TYPE_NONE,
        IWRF_CAL_TYPE_CW_CAL,
        IWRF_CAL_TYPE_SOLAR_CAL_FIXED,
        IWRF_CAL_TYPE_SOLAR_CAL_SCAN,
        IWRF_CAL_TYPE_NOISE_SOURCE_H,
        IWRF_CAL_TYPE_NOISE_SOURCE_V,
        IWRF_CAL_TYPE_NOISE_SOURCE_HV,
        IWRF_CAL_TYPE_BLUESKY,
        IWRF_CAL_TYPE_SAVEPARAMS,
        IWRF_CAL_TYPE_LAST
    }
}
