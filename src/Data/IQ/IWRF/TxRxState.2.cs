namespace GURU.Core.Data.IQ.IWRF
{
	/// <summary>
	/// Values are single bits, so states can be combined by OR, e.g. LongPRT with HPolBypass gives
	/// 0x5.
	/// </summary>
	public enum TxRxState
	{
		LongPRT = 0x00000001,
		ShortPRT = 0x00000002,
		HPolBypass = 0x00000004
	};
} // namespace GURU.Core.Data.IQ.IWRF
