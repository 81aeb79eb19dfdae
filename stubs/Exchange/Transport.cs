// Stand-in for Microsoft Exchange's transport API (Microsoft.Exchange.Data.Transport):
// only the members that EAAP calls, so that the agent can be built and run without Exchange.
using System;
using System.Net;
using Microsoft.Exchange.Data.Transport.Email;

namespace Microsoft.Exchange.Data.Transport
{
    public class SmtpResponse
    {
        public static readonly SmtpResponse RcptNotFound = new SmtpResponse("550 5.1.1 Recipient not found");

        private string mText;

        public SmtpResponse(string text)
        {
            mText = text;
        }

        public override string ToString()
        {
            return mText;
        }
    }

    public class MailItem
    {
        public MailItem(EmailMessage message)
        {
            Message = message;
        }

        public EmailMessage Message { get; private set; }
    }
}

namespace Microsoft.Exchange.Data.Transport.Smtp
{
    public class SmtpServer
    {
    }

    public abstract class SmtpReceiveAgentFactory
    {
        public abstract SmtpReceiveAgent CreateAgent(SmtpServer server);
    }

    public delegate void EndOfDataEventHandler(ReceiveMessageEventSource source, EndOfDataEventArgs e);

    public abstract class SmtpReceiveAgent
    {
        protected event EndOfDataEventHandler OnEndOfData;

        // The transport service calls this when a message has been received.
        public void RaiseEndOfData(ReceiveMessageEventSource source, EndOfDataEventArgs e)
        {
            if (OnEndOfData != null)
            {
                OnEndOfData(source, e);
            }
        }
    }

    public class ReceiveMessageEventSource
    {
        // The response the message was rejected with, or null when it is delivered.
        public SmtpResponse Rejection { get; private set; }

        /// <summary>
        /// Here this only records the response for the host to read back; in Exchange,
        /// RejectMessage rejects the message in the SMTP session.
        /// </summary>
        public void RejectMessage(SmtpResponse response)
        {
            Rejection = response;
        }
    }

    public class EndOfDataEventArgs : EventArgs
    {
        public EndOfDataEventArgs(MailItem mailItem, SmtpSession smtpSession)
        {
            MailItem = mailItem;
            SmtpSession = smtpSession;
        }

        public MailItem MailItem { get; private set; }
        public SmtpSession SmtpSession { get; private set; }
    }

    public class SmtpSession
    {
        public SmtpSession(string helloDomain, IPAddress lastExternalIPAddress)
        {
            HelloDomain = helloDomain;
            LastExternalIPAddress = lastExternalIPAddress;
        }

        public string HelloDomain { get; private set; }
        public IPAddress LastExternalIPAddress { get; private set; }
    }
}
