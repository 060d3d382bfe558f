/*
 * Names eight shape kinds numbered from 0, so Circle is the default.
 */
namespace GURU.Core.ALPACAS
{
    public enum ALPACASShapeType
    {
        Circle,
        Triangle,
        RhombusV,
        RhombusH,
        Square,
        Pentagon,
        Hexagon,
        Star
    };
} // namespace GURU.Core.ALPACAS
