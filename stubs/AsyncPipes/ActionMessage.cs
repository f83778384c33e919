// Stand-in of the AsyncPipes library (not served), written from its callers in this suite: the
// message that SendMessage builds and MessageSerializers.DeserializeMessage gives back.
using System;

namespace AsyncPipes
{
    /// <summary>
    /// What MessageSerializers.DeserializeMessage returns; callers cast it to ActionMessage.
    /// </summary>
    public interface IMessage
    {
    }

    /// <summary>
    /// One message on a pipe. SendMessage(from, to, action, data, result) fills Originator,
    /// Recipient, Action, Data and Result, and gives it a new MessageId and the UTC send time.
    /// </summary>
    public class ActionMessage : IMessage
    {
        public ActionMessage(string originator, string recipient, string action, string data, object result = null)
        {
            MessageId = Guid.NewGuid();
            MessageDateTime = DateTime.UtcNow;
            Originator = originator;
            Recipient = recipient;
            Action = action;
            Data = data;
            Result = result;
        }

        internal ActionMessage()
        {
        }

        public Guid MessageId { get; internal set; }

        /// <summary>
        /// When the sender built the message, in UTC.
        /// </summary>
        public DateTime MessageDateTime { get; internal set; }

        public string Originator { get; internal set; }

        public string Recipient { get; internal set; }

        public string Action { get; internal set; }

        public string Data { get; internal set; }

        /// <summary>
        /// Travels as its invariant-culture text, so a received message holds a string or null.
        /// </summary>
        public object Result { get; internal set; }
    }
}
