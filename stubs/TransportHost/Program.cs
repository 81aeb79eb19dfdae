// Stand-in for Microsoft Exchange's transport service: it creates the EAAP agent, hands it the .eml
// named on the command line as a received message, and prints the rejection or writes the delivered message.
using System;
using System.Net;
using Microsoft.Exchange.Data.Transport;
using Microsoft.Exchange.Data.Transport.Email;
using Microsoft.Exchange.Data.Transport.Smtp;
using MimeKit;

namespace TransportHost
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length != 2)
            {
                Console.Error.WriteLine("usage: mono TransportHost.exe received.eml delivered.eml");
                return 2;
            }

            EmailMessage message = new EmailMessage(MimeMessage.Load(args[0]));
            SmtpResponse rejection = Receive(message);
            if (rejection != null)
            {
                Console.WriteLine(rejection);
                return 1;
            }
            message.MimeMessage.WriteTo(args[1]);
            return 0;
        }

        // Raises end of data on a new agent; returns the rejection, or null when the message is delivered.
        public static SmtpResponse Receive(EmailMessage message)
        {
            SmtpReceiveAgent agent = new EAAP.EAAPFactory().CreateAgent(new SmtpServer());
            ReceiveMessageEventSource source = new ReceiveMessageEventSource();
            SmtpSession session = new SmtpSession("localhost", IPAddress.Loopback);
            agent.RaiseEndOfData(source, new EndOfDataEventArgs(new MailItem(message), session));
            return source.Rejection;
        }
    }
}
