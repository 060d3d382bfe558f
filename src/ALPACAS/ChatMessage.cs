/*
 * Carries a chat message's sender, recipient, content and acknowledgement state, and derives the
 * key of the conversation it belongs to.
 */
using System;
using System.Collections.Generic;

namespace GURU.Core.ALPACAS
{
    public class ChatMessage
    {
        public long ID;
        public DateTime Timestamp;
        public long SenderID;
        public string SenderName;
        public long RecipientID;
        public byte RecipientType;
        public string RecipientName;
        public byte ContentType;
        public string Content;
        /// <summary>
        /// For user targets the key names the party other than Client.UserID, so both sides share a
        /// key: SenderID 5, RecipientID 9 gives (User, 9) when Client.UserID is 5, else (User, 5);
        /// other types key on RecipientID.
        /// </summary>
        public Tuple<byte, long> GetTabID()
        {
            if (RecipientType == (byte)ChatTarget.User)
            {
                long OtherParty = SenderID;
                if (OtherParty == Client.UserID) OtherParty = RecipientID;
                return new Tuple<byte, long>(RecipientType, OtherParty);
            }
            else return new Tuple<byte, long>(RecipientType, RecipientID);
        }

        public bool ACKRequired = false;
        public List<ACKRequest> ACKRequests = null;
        public bool ACKed = false;
    }
}
