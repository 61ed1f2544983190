/*
 * Message types carried by the connection: every message gets a fresh GUID string as its id, and a
 * reply also carries the id of the message it answers.
 */
using System;

namespace qualavex.agent.net.Communication.Scs.Communication.Messages
{
    public interface IScsMessage
    {
        string MessageId { get; }
        string RepliedMessageId { get; set; }
    }

    public class ScsMessage : IScsMessage
    {
        public string MessageId { get; set; }
        public string RepliedMessageId { get; set; }

        public ScsMessage()
        {
            MessageId = Guid.NewGuid().ToString();
        }

        /// <summary>
        /// Chaining to this() gives a reply its own new id as well.
        /// </summary>
        public ScsMessage(string repliedMessageId) : this()
        {
            RepliedMessageId = repliedMessageId;
        }
    }

    public class ScsTextMessage : ScsMessage
    {
        public string Text { get; set; }

        /// <summary>
        /// Calls the parameterless base constructor implicitly, so a plain text message also gets a
        /// new id and a null RepliedMessageId.
        /// </summary>
        public ScsTextMessage(string text)
        {
            Text = text;
        }

        public ScsTextMessage(string text, string repliedMessageId) : base(repliedMessageId)
        {
            Text = text;
        }
    }

    public class MessageEventArgs : EventArgs
    {
        public IScsMessage Message { get; private set; }

        public MessageEventArgs(IScsMessage message)
        {
            Message = message;
        }
    }
}
