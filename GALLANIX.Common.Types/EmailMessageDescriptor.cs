/*
 * Small message summary pairing an identifier with its subject and an optional date. ToString
 * shows only the subject, so list displays read by subject.
 */
using System;

namespace GALLANIX.Common.Types
{
    public class EmailMessageDescriptor
    {
        public string Id { get; set; }

        public string Subject { get; set; }

        public DateTime? Date { get; set; }

        public EmailMessageDescriptor()
        {
        }

        public EmailMessageDescriptor(string id, string subject, DateTime? date)
        {
            Id = id;
            Subject = subject;
            Date = date;
        }

        public override string ToString()
        {
            return Subject;
        }
    }
}
