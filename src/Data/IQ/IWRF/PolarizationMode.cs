namespace GURU.Core.Data.IQ.IWRF
{
    // polarization handling
    public enum PolarizationMode
    {
        /// <summary>
        /// Zero means not set. H is 1, HHVV_ALT is 5 and LAST is 6.
        /// </summary>
        IWRF_POL_MODE_NOT_SET = 0,
        IWRF_POL_MODE_H,       // only H channel processing
        IWRF_POL_MODE_V,       // only V channel processing
        IWRF_POL_MODE_HV_ALT,  // alternating processing for HV
        IWRF_POL_MODE_HV_SIM,  // simultaneous (or fast) processing for HV
        IWRF_POL_MODE_HHVV_ALT,// alternating processing in H and V at 2 frequencies
        IWRF_POL_MODE_LAST
    }
}
