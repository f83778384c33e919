/*
 * Holds shared string constants: an expired-token exception message, message-type labels and
 * reported-property names. It also defines a MessageId enum whose only member, PollNow, is pinned
 * to 110.
 */
namespace OutlookAssistantSCM
{
    public static class Constants
    {
        public const string ExpiredTokenExceptionMessage = "The specified SAS token is expired";

        public static class MessageTypes
        {
            public const string Polling = "polling";
            public const string Heartbeat = "heartbeat";
            public const string Command = "command";
            public const string Auditing = "auditing";
        }

        public static class ReportedPropertyNames
        {
            public const string ReportedMessageType = "messageType";
            public const string CommandResult = "commandResult";
        }
    }

    public enum MessageId
    {
        /// <summary>
        /// The explicit value keeps PollNow at 110 regardless of declaration order or members added
        /// later.
        /// </summary>
        PollNow = 110,
    }
}
