/*
 * Records whether one recipient has acknowledged one message, found by message and recipient IDs.
 */
namespace GURU.Core.ALPACAS
{
    public class ACKRequest
    {
        public long ID;
        public long MessageID;
        public long RecipientID;
        public string RecipientName;
        public bool ACKed = false;
        public ChatMessage Message = null;
    }
}
