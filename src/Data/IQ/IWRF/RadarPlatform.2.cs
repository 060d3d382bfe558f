namespace GURU.Core.Data.IQ.IWRF
{
	/// <summary>
	/// Members after NOT_SET count up from 1; LAST is one past the final real platform.
	/// </summary>
	public enum RadarPlatform : int
	{
		IWRF_RADAR_PLATFORM_NOT_SET = 0,
		IWRF_RADAR_PLATFORM_FIXED,
		IWRF_RADAR_PLATFORM_VEHICLE,
		IWRF_RADAR_PLATFORM_SHIP,
		IWRF_RADAR_PLATFORM_AIRCRAFT,
		IWRF_RADAR_PLATFORM_LAST
	}
} // namespace GURU.Core.Data.IQ.IWRF
