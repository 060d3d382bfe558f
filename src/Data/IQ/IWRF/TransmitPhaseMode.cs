namespace GURU.Core.Data.IQ.IWRF
{
    // transmit phase
    public enum TransmitPhaseMode
    {
        /// <summary>
        /// Values are numbered implicitly: FIXED is 1, RANDOM is 2, SZ864 is 3 and LAST is 4.
        /// </summary>
        IWRF_XMIT_PHASE_MODE_NOT_SET = 0,
        /* Xmit and receive phases may be set globally, and may also be set
         * to follow the pulse-to-pulse stagger sequence */
        IWRF_XMIT_PHASE_MODE_FIXED,
        IWRF_XMIT_PHASE_MODE_RANDOM,
        IWRF_XMIT_PHASE_MODE_SZ864, // phase =  2* PI * (360/864*i + 360/864/2*(i % 2)), where i is the pulse count
        IWRF_XMIT_PHASE_MODE_LAST
    }
}
