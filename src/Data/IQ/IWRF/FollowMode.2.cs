namespace GURU.Core.Data.IQ.IWRF
{
	/// <summary>
	/// Values count up from NOT_SET at 0, so MOON is 7 and LAST is 8.
	/// </summary>
	public enum FollowMode
	{
		IWRF_FOLLOW_MODE_NOT_SET = 0,
		IWRF_FOLLOW_MODE_NONE,
		IWRF_FOLLOW_MODE_SUN,
		IWRF_FOLLOW_MODE_VEHICLE,
		IWRF_FOLLOW_MODE_AIRCRAFT,
		IWRF_FOLLOW_MODE_TARGET,
		IWRF_FOLLOW_MODE_MANUAL,
		IWRF_FOLLOW_MODE_MOON,
		IWRF_FOLLOW_MODE_LAST
	}
} // namespace GURU.Core.Data.IQ.IWRF
