namespace GURU.Core.Data.IQ.IWRF
{
    // after offset and gain was applied
    public enum IQEncoding
    {
        /// <summary>
        /// Values are numbered implicitly: FL32 is 1, SIGMET_FL16 is 4 and SCALED_SI32 is 5.
        /// Inserting a member shifts later values.
        /// </summary>
        IWRF_IQ_ENCODING_NOT_SET = 0,
        IWRF_IQ_ENCODING_FL32,
        // float scaled to si16, with the header specifying dBZ0 and noisedbm_hc
        IWRF_IQ_ENCODING_SCALED_SI16,
        // a special encoding to retain dynamic range in the HC channel
        // uses dBZ0 and noisedbm_hc
        IWRF_IQ_ENCODING_DBM_PHASE_SI16,
        // In sigmet 16-bit floating point format (but using IQ)
        IWRF_IQ_ENCODING_SIGMET_FL16,
        IWRF_IQ_ENCODING_SCALED_SI32,
        IWRF_IQ_ENCODING_LAST
    }
}
