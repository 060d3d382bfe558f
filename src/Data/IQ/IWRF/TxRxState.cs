/*
 * State bits as powers of two, so LongPRT|HPolBypass combines to 5.
 */
namespace GURU.Core.Data.IQ.IWRF
{
    public enum TxRxState
    {
        LongPRT = 0x0001,
        ShortPRT = 0x0002,
        HPolBypass = 0x0004
    }
}
