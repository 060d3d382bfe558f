namespace GURU.Core.Data.IQ.IWRF
{
	/// <summary>
	/// NONE is pinned to 1 so the members after it count on from 2.
	/// </summary>
	public enum CalibrationType
	{
		IWRF_CAL_TYPE_NOT_SET = 0,
		IWRF_CAL_TYPE_NONE = 1,
		IWRF_CAL_TYPE_CW_CAL, // human initiated CW
		IWRF_CAL_TYPE_SOLAR_CAL_FIXED, // fixed sun-pointing cal
		IWRF_CAL_TYPE_SOLAR_CAL_SCAN, // scanning sun cal
		IWRF_CAL_TYPE_NOISE_SOURCE_H,
		IWRF_CAL_TYPE_NOISE_SOURCE_V,
		IWRF_CAL_TYPE_NOISE_SOURCE_HV,
		IWRF_CAL_TYPE_BLUESKY, // entered when in bluesky
		IWRF_CAL_TYPE_SAVEPARAMS,
		IWRF_CAL_TYPE_LAST
	}
} // namespace GURU.Core.Data.IQ.IWRF
