namespace GURU.Core.Data.IQ
{
	/// <summary>
	/// IWRF_TS takes the Sync packet id, so a stream starting with that id maps to this format.
	/// </summary>
	public enum TimeSeriesFormat
	{
		unset = 0, //yet to be determined
		IWRF_TS = PacketType.Sync, //!< Integrated Wind and Rain Format (IWRF)
		/// <summary>
		/// Negative value keeps "cannot tell" apart from unset at zero.
		/// </summary>
		unknown = -1 //unable to determine format
	};
} // namespace GURU.Core.Data.IQ
