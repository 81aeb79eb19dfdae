// Stand-in for Microsoft Exchange's transport API (Microsoft.Exchange.Data.Transport.Email and
// Microsoft.Exchange.Data.Mime): only the members that EAAP calls, the MIME work handed on to MimeKit.
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Microsoft.Exchange.Data.Globalization;
using MimeKit;

namespace Microsoft.Exchange.Data.Transport.Email
{
    public enum BodyFormat
    {
        Text,
        Html
    }

    // A received message: read from an .eml with MimeKit and written back out as it is delivered.
    public class EmailMessage
    {
        public EmailMessage(MimeMessage message)
        {
            MimeMessage = message;
            Attachments = new AttachmentCollection(message);
        }

        public MimeMessage MimeMessage { get; private set; }
        public AttachmentCollection Attachments { get; private set; }

        public List<EmailRecipient> To
        {
            get { return MimeMessage.To.Mailboxes.Select(m => new EmailRecipient(m)).ToList(); }
        }

        public EmailRecipient Sender
        {
            get { return new EmailRecipient(MimeMessage.Sender ?? MimeMessage.From.Mailboxes.First()); }
        }

        public string Subject
        {
            get { return MimeMessage.Subject; }
            set { MimeMessage.Subject = value; }
        }

        // The HTML part where the message has one, else its text part.
        public Body Body
        {
            get
            {
                List<TextPart> parts = MimeMessage.BodyParts.OfType<TextPart>().Where(p => !p.IsAttachment).ToList();
                return new Body(parts.FirstOrDefault(p => p.IsHtml) ?? parts.First(p => p.IsPlain));
            }
        }
    }

    public class EmailRecipient
    {
        public EmailRecipient(MailboxAddress mailbox)
        {
            SmtpAddress = mailbox.Address;
        }

        public string SmtpAddress { get; private set; }
    }

    public class AttachmentCollection : IEnumerable<Attachment>
    {
        private MimeMessage mMessage;

        public AttachmentCollection(MimeMessage message)
        {
            mMessage = message;
        }

        private List<Attachment> Items
        {
            get { return mMessage.Attachments.OfType<MimeKit.MimePart>().Select(p => new Attachment(p)).ToList(); }
        }

        public int Count
        {
            get { return Items.Count; }
        }

        public Attachment this[int index]
        {
            get { return Items[index]; }
        }

        public IEnumerator<Attachment> GetEnumerator()
        {
            return Items.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        // Takes the attachment's part out of the message, whichever wrapper of it is handed in.
        public bool Remove(Attachment attachment)
        {
            return Remove(mMessage.Body, attachment.Part);
        }

        private static bool Remove(MimeEntity entity, MimeKit.MimePart part)
        {
            Multipart multipart = entity as Multipart;
            return multipart != null && (multipart.Remove(part) || multipart.Any(child => Remove(child, part)));
        }
    }

    public class Attachment
    {
        public Attachment(MimeKit.MimePart part)
        {
            Part = part;
            MimePart = new Mime.MimePart(part);
        }

        internal MimeKit.MimePart Part { get; private set; }
        public Mime.MimePart MimePart { get; private set; }

        public string FileName
        {
            get { return Part.FileName ?? ""; }
        }

        public bool TryGetContentReadStream(out Stream stream)
        {
            return MimePart.TryGetContentReadStream(out stream);
        }
    }

    public class Body
    {
        private TextPart mPart;

        public Body(TextPart part)
        {
            mPart = part;
        }

        public BodyFormat BodyFormat
        {
            get { return mPart.IsHtml ? BodyFormat.Html : BodyFormat.Text; }
        }

        public string CharsetName
        {
            get { return mPart.ContentType.Charset ?? "utf-8"; }
        }

        public Stream GetContentReadStream()
        {
            Stream stream;
            new Mime.MimePart(mPart).TryGetContentReadStream(out stream);
            return stream;
        }

        // What is written replaces the part's text when the stream is closed.
        public Stream GetContentWriteStream()
        {
            return new BodyWriteStream(mPart, Charset.GetEncoding(CharsetName));
        }

        private class BodyWriteStream : MemoryStream
        {
            private TextPart mPart;
            private Encoding mEncoding;

            public BodyWriteStream(TextPart part, Encoding encoding)
            {
                mPart = part;
                mEncoding = encoding;
            }

            protected override void Dispose(bool disposing)
            {
                if (disposing)
                {
                    mPart.SetText(mEncoding, mEncoding.GetString(ToArray()));
                }
                base.Dispose(disposing);
            }
        }
    }
}

namespace Microsoft.Exchange.Data.Mime
{
    public class MimePart
    {
        private MimeKit.MimePart mPart;

        public MimePart(MimeKit.MimePart part)
        {
            mPart = part;
        }

        // Gives the decoded content in a seekable stream.
        public bool TryGetContentReadStream(out Stream stream)
        {
            stream = new MemoryStream();
            mPart.Content.DecodeTo(stream);
            stream.Position = 0;
            return true;
        }
    }
}
