namespace GALLANIX.Common.Types
{
    using System;
    using System.Collections.Generic;
    using System.Net.Mail;

    using GALLANIX.Common.Types;

    /// <summary>
    /// Interface for something that can send
    ///  emails.
    /// </summary>
    public interface IMailer : IDisposable
    {
        #region Public Methods and Operators

        /// <summary>
        /// Client based Send to create & send the email.
        ///  Use when an email does not have attachments.
        /// </summary>
        /// <param name="body">The body.</param>
        /// <param name="from">The from.</param>
        /// <param name="to">The to.</param>
        /// <param name="cc">The cc.</param>
        /// <param name="bcc">The bcc.</param>
        void Send(
            string subject,
            string body, 
            IEmailAddress from, 
            IEnumerable<IEmailAddress> to, 
            IEnumerable<IEmailAddress> cc = null, 
            IEnumerable<IEmailAddress> bcc = null, 
            IEnumerable<INameValue<string, string>> addtlHeaders = null);

        #endregion
    }
}
