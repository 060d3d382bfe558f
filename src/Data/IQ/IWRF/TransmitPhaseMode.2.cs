namespace GURU.Core.Data.IQ.IWRF
{
	/// <summary>
	/// NOT_SET is zero; LAST is one past SZ864.
	/// </summary>
	public enum TransmitPhaseMode
	{
		IWRF_XMIT_PHASE_MODE_NOT_SET = 0,
		IWRF_XMIT_PHASE_MODE_FIXED,
		IWRF_XMIT_PHASE_MODE_RANDOM,
		IWRF_XMIT_PHASE_MODE_SZ864,
		IWRF_XMIT_PHASE_MODE_LAST
	}
} // namespace GURU.Core.Data.IQ.IWRF
