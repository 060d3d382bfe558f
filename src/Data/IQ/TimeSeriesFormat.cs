/*
 * IWRF_TS shares 0x77770001 with the Sync packet type, and unknown is -1.
 */
namespace GURU.Core.Data.IQ
{
    public enum TimeSeriesFormat
    {
        unset = 0, // 特殊情况下允许存在
        IWRF_TS = 0x77770001, // 2004287489,

        unknown = -1
    }
}
