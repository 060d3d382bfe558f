namespace GURU.Core.Data.IQ.IWRF
{
	/// <summary>
	/// Gaps are deliberate: IDLE is 7, SUNSCAN 11 and MANPPI 15, so the values in between are
	/// unused.
	/// </summary>
	public enum ScanMode
	{
		IWRF_SCAN_MODE_NOT_SET = 0,
		IWRF_SCAN_MODE_SECTOR,
		IWRF_SCAN_MODE_COPLANE,
		IWRF_SCAN_MODE_RHI,
		IWRF_SCAN_MODE_VERTICAL_POINTING,
		/// <summary>
		/// Jumps to 7, so AZ_SUR_360 is 8 and EL_SUR_360 is 9.
		/// </summary>
		IWRF_SCAN_MODE_IDLE = 7,
		IWRF_SCAN_MODE_AZ_SUR_360,
		IWRF_SCAN_MODE_EL_SUR_360,
		IWRF_SCAN_MODE_SUNSCAN = 11,
		IWRF_SCAN_MODE_POINTING,
		IWRF_SCAN_MODE_MANPPI = 15,
		IWRF_SCAN_MODE_MANRHI,
		IWRF_SCAN_MODE_LAST
	}
} // namespace GURU.Core.Data.IQ.IWRF
