namespace GURU.Core.Data.IQ.IWRF
{
	/// <summary>
	/// Each event is its own bit, so one notice can carry several, e.g. EndOfSweep with
	/// StartOfSweep gives 0x5.
	/// </summary>
	public enum Event
	{
		EndOfSweep = 0x00000001,
		EndOfVolume = 0x00000002,
		StartOfSweep = 0x00000004,
		StartOfVolume = 0x00000008
	};
} // namespace GURU.Core.Data.IQ.IWRF
