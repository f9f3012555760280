// Stand-in for Exchange Server's transport API: a queued message held as its MIME bytes, and what
// the agent reads of it, worked out from those bytes.
using System;
using System.IO;
using System.Text;
using Microsoft.Exchange.Data.Mime;
using Microsoft.Exchange.Data.Transport.Email;

namespace Microsoft.Exchange.Data.Transport
{
    public class SmtpServer
    {
    }

    /// <summary>
    /// A queued message over its MIME content.
    /// </summary>
    public class MailItem
    {
        private byte[] m_content;

        public MailItem(byte[] content)
        {
            m_content = content;
        }

        public long MimeStreamLength
        {
            get
            {
                return m_content.LongLength;
            }
        }

        public EmailMessage Message
        {
            get
            {
                return new EmailMessage(m_content);
            }
        }

        public Stream GetMimeReadStream()
        {
            return new MemoryStream(m_content, false);
        }

        /// <summary>
        /// The bytes written replace the content when the stream is closed.
        /// </summary>
        public Stream GetMimeWriteStream()
        {
            return new MimeWriteStream(this);
        }

        private class MimeWriteStream : MemoryStream
        {
            private MailItem m_item;

            public MimeWriteStream(MailItem item)
            {
                m_item = item;
            }

            protected override void Dispose(bool disposing)
            {
                if (disposing)
                    m_item.m_content = ToArray();
                base.Dispose(disposing);
            }
        }
    }
}

namespace Microsoft.Exchange.Data.Transport.Email
{
    public class EmailRecipient
    {
        private string m_smtpAddress;

        public EmailRecipient(string smtpAddress)
        {
            m_smtpAddress = smtpAddress;
        }

        public string SmtpAddress
        {
            get
            {
                return m_smtpAddress;
            }
        }
    }

    /// <summary>
    /// The parsed view of a message. Each entity is held as text, one char a byte, behind a CRLF,
    /// so that every header line, the first included, starts with CRLF.
    /// </summary>
    public class EmailMessage
    {
        private string m_text;

        internal EmailMessage(byte[] content)
        {
            m_text = "\r\n" + Encoding.Latin1.GetString(content);
        }

        /// <summary>
        /// The address of the Sender: field, else of the From: field: the part inside &lt;...&gt;
        /// when there is one.
        /// </summary>
        public EmailRecipient Sender
        {
            get
            {
                string header = HeaderOf(m_text);
                string address = FieldValue(header, "Sender");
                if (address == null)
                    address = FieldValue(header, "From");
                if (address == null)
                    return null;
                int start = address.IndexOf('<');
                int end = address.IndexOf('>', start + 1);
                if (start != -1 && end != -1)
                    address = address.Substring(start + 1, end - start - 1);
                return new EmailRecipient(address.Trim());
            }
        }

        /// <summary>
        /// Delivery and read reports are system messages.
        /// </summary>
        public bool IsSystemMessage
        {
            get
            {
                return MediaType(FieldValue(HeaderOf(m_text), "Content-Type")) == "multipart/report";
            }
        }

        /// <summary>
        /// The first part whose Content-Type is application/ms-tnef, or null.
        /// </summary>
        public MimePart TnefPart
        {
            get
            {
                return FindTnefPart(m_text);
            }
        }

        private static MimePart FindTnefPart(string entity)
        {
            string header = HeaderOf(entity);
            string contentType = FieldValue(header, "Content-Type");
            string mediaType = MediaType(contentType);
            if (mediaType == "application/ms-tnef")
                return new MimePart();
            string boundary = Parameter(contentType, "boundary");
            if (!mediaType.StartsWith("multipart/") || boundary == null)
                return null;
            // The body starts with the blank line's CRLF, so every delimiter is "\r\n--" boundary.
            string[] parts = entity.Substring(header.Length).Split("\r\n--" + boundary);
            for (int i = 1; i < parts.Length; ++i)
            {
                if (parts[i].StartsWith("--"))
                    break;
                MimePart part = FindTnefPart(parts[i]);
                if (part != null)
                    return part;
            }
            return null;
        }

        /// <summary>
        /// The header lines up to the blank line, the last line's CRLF included.
        /// </summary>
        private static string HeaderOf(string entity)
        {
            int end = entity.IndexOf("\r\n\r\n");
            if (end == -1)
                return entity;
            return entity.Substring(0, end + 2);
        }

        /// <summary>
        /// The unfolded value of the first field of that name, or null.
        /// </summary>
        private static string FieldValue(string header, string name)
        {
            string unfolded = header.Replace("\r\n ", " ").Replace("\r\n\t", "\t");
            string prefix = "\r\n" + name + ":";
            int start = unfolded.IndexOf(prefix, StringComparison.OrdinalIgnoreCase);
            if (start == -1)
                return null;
            start += prefix.Length;
            int end = unfolded.IndexOf("\r\n", start);
            if (end == -1)
                end = unfolded.Length;
            return unfolded.Substring(start, end - start).Trim();
        }

        private static string MediaType(string contentType)
        {
            if (contentType == null)
                return "";
            int end = contentType.IndexOf(';');
            if (end != -1)
                contentType = contentType.Substring(0, end);
            return contentType.Trim().ToLowerInvariant();
        }

        private static string Parameter(string contentType, string name)
        {
            if (contentType == null)
                return null;
            int start = contentType.IndexOf(name + "=", StringComparison.OrdinalIgnoreCase);
            if (start == -1)
                return null;
            string value = contentType.Substring(start + name.Length + 1);
            if (value.StartsWith("\""))
                return value.Substring(1, value.IndexOf('"', 1) - 1);
            int end = value.IndexOfAny(new char[] { ';', ' ', '\t' });
            if (end == -1)
                return value;
            return value.Substring(0, end);
        }
    }
}

namespace Microsoft.Exchange.Data.Mime
{
    /// <summary>
    /// One part of a MIME message; the agent only tests whether there is one.
    /// </summary>
    public class MimePart
    {
    }
}

namespace Microsoft.Exchange.Data.ContentTypes
{
    /// <summary>
    /// Gives the namespace that the agent's using line names; the agent uses none of its types.
    /// </summary>
    internal class ContentTypeNamespace
    {
    }
}
