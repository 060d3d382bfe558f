/*
 * Scan modes with NOT_SET at 0. The explicit values at IDLE, SUNSCAN and MANPPI leave gaps, so 5,
 * 6, 10, 13 and 14 name no mode.
 */
namespace GURU.Core.Data.IQ.IWRF
{
    // scan mode
    public enum ScanMode
    {
        IWRF_SCAN_MODE_NOT_SET = 0,
        IWRF_SCAN_MODE_SECTOR,
        IWRF_SCAN_MODE_COPLANE,
        IWRF_SCAN_MODE_RHI,
        // Will stop at elevation >= 90.
        IWRF_SCAN_MODE_VERTICAL_POINTING,
        /// <summary>
        /// Setting IDLE to 7 restarts the count, which gives AZ_SUR_360 the value 8 and MANRHI the
        /// value 16.
        /// </summary>
        IWRF_SCAN_MODE_IDLE = 7,
        IWRF_SCAN_MODE_AZ_SUR_360,
        IWRF_SCAN_MODE_EL_SUR_360,
        IWRF_SCAN_MODE_SUNSCAN = 11,
        IWRF_SCAN_MODE_POINTING,
        IWRF_SCAN_MODE_MANPPI = 15,
        IWRF_SCAN_MODE_MANRHI,
        IWRF_SCAN_MODE_LAST
    }
}
