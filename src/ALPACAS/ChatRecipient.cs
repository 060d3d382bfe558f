/*
 * Addresses a chat target by its kind and ID.
 */
namespace GURU.Core.ALPACAS
{
    public class ChatRecipient
    {
        public ChatTarget TargetType;
        public long TargetID;
    }
}
