namespace GURU.Core.Data.IQ.IWRF
{
	/// <summary>
	/// Implicit numbering, so FIXED is 1 and BLOCK_MODE is 6.
	/// </summary>
	public enum PRFMode
	{
		IWRF_PRF_MODE_NOT_SET = 0,
		IWRF_PRF_MODE_FIXED,
		IWRF_PRF_MODE_STAGGERED_2_3,
		IWRF_PRF_MODE_STAGGERED_3_4,
		IWRF_PRF_MODE_STAGGERED_4_5,
		IWRF_PRF_MODE_MULTI_PRT,
		IWRF_PRF_MODE_BLOCK_MODE,
		IWRF_PRF_MODE_LAST
	}
} // namespace GURU.Core.Data.IQ.IWRF
