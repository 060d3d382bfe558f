/*
 * Names three position kinds, numbered 1 to 3.
 */
namespace GURU.Core.ALPACAS
{
    public enum ALPACASPositionType
    {
        /// <summary>
        /// Zero, the default value, matches no member.
        /// </summary>
        Cell1D = 1,
        Spot2D,
        Meso3D
    }
} // namespace GURU.Core.ALPACAS
