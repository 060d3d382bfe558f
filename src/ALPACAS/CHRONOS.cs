/*
 * Declares chat data classes: a recipient given as target type and ID, and a message with sender,
 * recipient, typed content and acknowledgement state. It also declares acknowledgement requests
 * and responses, which hold both an object link and the numeric ID of what they answer.
 */
using System;
using System.Collections.Generic;

namespace GURU.Core.ALPACAS
{
    public class ChatRecipient
    {
        public ChatTarget TargetType;
        public long TargetID;
    }

    public class ChatMessage
    {
        public long ID;
        public DateTime Timestamp;
        public long SenderID;
        public string SenderName;

        /// <summary>
        /// In a User chat between IDs 5 and 9 with RecipientID 9, GetTabID gives 9 when
        /// Client.UserID is 5 and 5 otherwise.
        /// </summary>
        public long RecipientID;
        public byte RecipientType;
        public string RecipientName;

        public byte ContentType;
        public string Content;

        /// <summary>
        /// For User chats the tab is keyed by the other party relative to Client.UserID. Other
        /// target types are keyed by the recipient.
        /// </summary>
        public Tuple<byte,long> GetTabID()  { return new Tuple<byte, long>(RecipientType, RecipientType == (byte)ChatTarget.User ? (SenderID == Client.UserID ? RecipientID : SenderID) : RecipientID); }

        public bool ACKRequired;
        public List<ACKRequest> ACKRequests;
        public bool ACKed;
    }

    public class ACKRequest
    {
        public bool ACKed;
        public ChatMessage Message;
        public long ID;
        public long MessageID;

        public long RecipientID;
        public string RecipientName;
    }

    public class ACKResponse
    {
        public ACKRequest Request;
        public long ID;
        public long RequestID;
    }
}
