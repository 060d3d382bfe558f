/*
 * Pulse shapes numbered 0 to 4, with NOT_SET as the zero default.
 */
namespace GURU.Core.Data.IQ.IWRF
{
    // pulse types
    public enum PulseType
    {
        IWRF_PULSE_TYPE_NOT_SET = 0,
        IWRF_PULSE_TYPE_RECT,
        IWRF_PULSE_TYPE_GAUSSIAN,
        IWRF_PULSE_TYPE_CUSTOM,
        IWRF_PULSE_TYPE_LAST
    }
}
