// Stand-in of the AsyncPipes library (not served), written from its callers in this suite: the
// argument of MessageReceived, holding one received message's bytes.
using System;

namespace AsyncPipes
{
    public class MessageEventArgs : EventArgs
    {
        public MessageEventArgs(byte[] message)
        {
            Message = message;
        }

        /// <summary>
        /// The serialized message; MessageSerializers.DeserializeMessage turns it back into an
        /// ActionMessage.
        /// </summary>
        public byte[] Message { get; }
    }
}
