namespace GURU.Core.Data.IQ.IWRF
{
    // PRF mode
    public enum PRFMode
    {
        /// <summary>
        /// Members are numbered in order from zero: FIXED is 1, STAGGERED_4_5 is 4, BLOCK_MODE is 6
        /// and LAST is 7. Reordering them changes their values.
        /// </summary>
        IWRF_PRF_MODE_NOT_SET = 0,
        /* Fixed - only the first entry is used */
        IWRF_PRF_MODE_FIXED,
    
        /* Short-long dwell, first value is long, second is short */
        IWRF_PRF_MODE_STAGGERED_2_3,
        /* Short-medium-long dwell, first value is long, next is medium, last is short */
        IWRF_PRF_MODE_STAGGERED_3_4,
        /* Short-medium-long1-long2 dwell, first value is long1, next is long2, next is medium,
         * last is short
         */
        IWRF_PRF_MODE_STAGGERED_4_5,
        /* XPPH multi-PRT, not yet implemented */
        IWRF_PRF_MODE_MULTI_PRT,
    
        /* ARSR blockage mode */
        IWRF_PRF_MODE_BLOCK_MODE,
        IWRF_PRF_MODE_LAST
    }
}
