namespace GURU.Core.Data.IQ.IWRF
{
	/// <summary>
	/// NOT_SET is zero; LAST is one past CUSTOM and is no real pulse type.
	/// </summary>
	public enum PulseType
	{
		IWRF_PULSE_TYPE_NOT_SET = 0,
		IWRF_PULSE_TYPE_RECT,
		IWRF_PULSE_TYPE_GAUSSIAN,
		IWRF_PULSE_TYPE_CUSTOM,
		IWRF_PULSE_TYPE_LAST
	}
} // namespace GURU.Core.Data.IQ.IWRF
