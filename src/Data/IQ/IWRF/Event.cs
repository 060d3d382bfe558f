namespace GURU.Core.Data.IQ.IWRF
{
    // end of sweep/volume, OR'ed
    public enum Event
    {
        /// <summary>
        /// The values are powers of two, so EndOfSweep | StartOfSweep is 5. There is no [Flags], so
        /// ToString prints "5".
        /// </summary>
        EndOfSweep = 1,
        EndOfVolume = 2, 

        StartOfSweep = 4, 
        StartOfVolume = 8,
    }
}
