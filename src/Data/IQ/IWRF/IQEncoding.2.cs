namespace GURU.Core.Data.IQ.IWRF
{
	/// <summary>
	/// Numeric order matters to stored data; a new encoding belongs just before LAST.
	/// </summary>
	public enum IQEncoding
	{
		IWRF_IQ_ENCODING_NOT_SET = 0, /*!< not set */
		IWRF_IQ_ENCODING_FL32,        /*!< floats */
		IWRF_IQ_ENCODING_SCALED_SI16, /*!< scaled 16-bit signed ints */
		IWRF_IQ_ENCODING_DBM_PHASE_SI16, /*!< see PUTI-00158-R1 for format */
		IWRF_IQ_ENCODING_SIGMET_FL16, /*!< 16-bit floats - see PUTI-00136 */
		IWRF_IQ_ENCODING_SCALED_SI32, /*!< scaled 32-bit signed ints */
		IWRF_IQ_ENCODING_LAST
	}
} // namespace GURU.Core.Data.IQ.IWRF
