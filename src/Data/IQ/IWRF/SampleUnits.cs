/*
 * Sample units, where COUNTS is 0 and so is the default value.
 */
namespace GURU.Core.Data.IQ.IWRF
{
    // sample units
    public enum SampleUnits
    {
        IWRF_SAMPLE_UNITS_COUNTS = 0,
        IWRF_SAMPLE_UNITS_VOLTS
    }
}
