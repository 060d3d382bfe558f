/*
 * Names two chat targets; User, valued 0, is the default.
 */
namespace GURU.Core.ALPACAS
{
    public enum ChatTarget
    {
        User,
        Group
    };
} // namespace GURU.Core.ALPACAS
