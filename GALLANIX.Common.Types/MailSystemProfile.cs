/*
 * Holds the email protocol and host URI used to reach a mail system; the parameterless constructor
 * sets the protocol to Unknown and leaves the host null.
 */
using System;

namespace GALLANIX.Common.Types
{
	[Serializable]
	public class MailSystemProfile
	{
    public EmailProtocol EmailProtocol { get; set; }
    public Uri MailHostUri { get; set; }

    public MailSystemProfile()
    {
      this.EmailProtocol = EmailProtocol.Unknown;
    }

    public MailSystemProfile(EmailProtocol protocol, Uri host)
    {
      this.EmailProtocol = protocol;
      this.MailHostUri = host;
    }
	}

}
