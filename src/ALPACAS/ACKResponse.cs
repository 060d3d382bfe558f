/*
 * Answers an ACKRequest by its RequestID, with the request object optionally attached.
 */
namespace GURU.Core.ALPACAS
{
    public class ACKResponse
    {
        public long ID;
        public long RequestID;
        public ACKRequest Request = null;
    }
}
