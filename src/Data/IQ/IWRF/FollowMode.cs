/*
 * Lists follow modes numbered implicitly from NOT_SET at 0, so SUN is 2, MOON is 7 and LAST is 8.
 */
namespace GURU.Core.Data.IQ.IWRF
{
    // follow mode
    public enum FollowMode
    {
        IWRF_FOLLOW_MODE_NOT_SET = 0,
        IWRF_FOLLOW_MODE_NONE,
        IWRF_FOLLOW_MODE_SUN,
        IWRF_FOLLOW_MODE_VEHICLE,
        IWRF_FOLLOW_MODE_AIRCRAFT,
        IWRF_FOLLOW_MODE_TARGET,
        IWRF_FOLLOW_MODE_MANUAL,
        IWRF_FOLLOW_MODE_MOON,
        IWRF_FOLLOW_MODE_LAST
    }
}
