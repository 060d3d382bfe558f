namespace GURU.Core.Data.IQ.IWRF
{
	/// <summary>
	/// No NOT_SET member here, so a default value reads as COUNTS.
	/// </summary>
	public enum SampleUnits
	{
		IWRF_SAMPLE_UNITS_COUNTS, /*!< digital units from 14 bit ADC */
		IWRF_SAMPLE_UNITS_VOLTS /*!< calibrated volts */
	}
} // namespace GURU.Core.Data.IQ.IWRF
