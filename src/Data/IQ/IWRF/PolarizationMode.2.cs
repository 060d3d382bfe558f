namespace GURU.Core.Data.IQ.IWRF
{
	/// <summary>
	/// NOT_SET is zero so a default value reads as unset; LAST marks the end.
	/// </summary>
	public enum PolarizationMode
	{
		IWRF_POL_MODE_NOT_SET = 0,
		IWRF_POL_MODE_H,
		IWRF_POL_MODE_V,
		IWRF_POL_MODE_HV_ALT,
		IWRF_POL_MODE_HV_SIM,
		IWRF_POL_MODE_HHVV_ALT,
		IWRF_POL_MODE_LAST
	}
} // namespace GURU.Core.Data.IQ.IWRF
