/*
 * Names two content kinds; Message, valued 0, is the default.
 */
namespace GURU.Core.ALPACAS
{
    public enum ContentType
    {
        Message,
        Deployment
    };
} // namespace GURU.Core.ALPACAS
