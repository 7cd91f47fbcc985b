namespace SOLNOTEC.Support
{
    using System;
    using System.Collections.Generic;


    /// <summary>
    /// Value holder for a single message submitted through <see cref="SOLNOTECSmtp.Send"/>.
    /// </summary>
    /// <remarks>
    /// The client builds an RFC 5322 (RFC 2045 MIME single-part) byte stream -
    /// headers, blank line, base64 encoded body - and sends it over the SMTP
    /// DATA command, without any server-side relay/adapter assistance.
    /// </remarks>
    public class SOLNOTECSmtpMessage
    {
        #region fields
        private String from = String.Empty;
        private String fromName = String.Empty;
        private List<String> to = new List<String>();
        private String replyTo = String.Empty;
        private String subject = String.Empty;
        private String body = String.Empty;
        private Int32 priority;
        #endregion
        #region properties
        /// <summary>Sender mailbox (envelope FROM and From: header).</summary>
        public String From { get => from; set => from = value; }
        /// <summary>Optional From: display name.</summary>
        public String FromName { get => fromName; set => fromName = value; }
        /// <summary>Recipient mailboxes (envelope RCPT TO and To: header).</summary>
        public List<String> To { get => to; set => to = value; }
        /// <summary>Optional Reply-To: mailbox.</summary>
        public String ReplyTo { get => replyTo; set => replyTo = value; }
        /// <summary>Message subject line.</summary>
        public String Subject { get => subject; set => subject = value; }
        /// <summary>Plain text body, any line ending is normalised to CRLF.</summary>
        public String Body { get => body; set => body = value; }
        /// <summary>Optional importance: above 0 high, below 0 low, 0 normal.</summary>
        public Int32 Priority { get => priority; set => priority = value; }

        #endregion
    }
}
