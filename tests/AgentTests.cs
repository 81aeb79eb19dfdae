/*
 * Tests that drive the EAAP agent end to end through TransportHost's Program.Receive. Each test
 * builds a MimeMessage with MimeKit, with zip or tar archives made by SharpCompress where needed,
 * and writes agent options under MyConfig.Config.REGISTRY_KEY in HKLM. It then checks the result:
 * the rejection or null, the changed message, files in the app or temp folders, the log file, or
 * the SMTP conversation caught by a loopback listener. Dispose deletes the key after every test,
 * so each test starts from the agent's defaults. Test parallelization is off because all tests
 * share that key, the app folder and port 25.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Microsoft.Exchange.Data.Transport;
using Microsoft.Exchange.Data.Transport.Email;
using Microsoft.Win32;
using MimeKit;
using SharpCompress.Common;
using SharpCompress.Writers;
using TransportHost;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace EAAP.Tests
{
    public class AgentTests : IDisposable
    {
        /// <summary>
        /// Folder of the assembly that holds EAAPFactory; the tests look there for the tmp folder
        /// and eaap.log.
        /// </summary>
        private static string AppPath = Path.GetDirectoryName(typeof(EAAPFactory).Assembly.Location);

        public void Dispose()
        {
            // xUnit disposes the class after every test; passing false means no exception when a
            // test wrote no key.
            Registry.LocalMachine.DeleteSubKeyTree(MyConfig.Config.REGISTRY_KEY, false);
        }

        /// <summary>
        /// Takes name/value pairs; an odd count throws on the missing value. SetValue stores an int
        /// as a DWORD, while a bool, having no registry kind, is stored as its string, such as
        /// True. CreateSubKey opens an existing key, so later calls in one test overwrite or add
        /// values.
        /// </summary>
        internal static void SetValues(params object[] namesAndValues)
        {
            RegistryKey key = Registry.LocalMachine.CreateSubKey(MyConfig.Config.REGISTRY_KEY);
            for (int i = 0; i < namesAndValues.Length; i += 2)
            {
                key.SetValue((string)namesAndValues[i], namesAndValues[i + 1]);
            }
            key.Close();
        }

        /// <summary>
        /// Every entry holds the four ASCII bytes "data". The writer is disposed before ToArray so
        /// that the archive's closing records are in the returned bytes.
        /// </summary>
        private static byte[] Archive(ArchiveType type, CompressionType compression, params string[] names)
        {
            MemoryStream stream = new MemoryStream();
            using (IWriter writer = WriterFactory.Open(stream, type, new WriterOptions(compression)))
            {
                foreach (string name in names)
                {
                    writer.Write(name, new MemoryStream(Encoding.ASCII.GetBytes("data")));
                }
            }
            return stream.ToArray();
        }

        private static byte[] Zip(params string[] names)
        {
            return Archive(ArchiveType.Zip, CompressionType.Deflate, names);
        }

        /// <summary>
        /// Always From alice, To bob and carol, with subject "Files". The later tests expect these
        /// values in the placeholders.
        /// </summary>
        private static MimeMessage Message(string body, bool html, params (string, byte[])[] attachments)
        {
            BodyBuilder builder = new BodyBuilder();
            if (html)
            {
                builder.HtmlBody = body;
            }
            else
            {
                builder.TextBody = body;
            }
            foreach ((string name, byte[] data) in attachments)
            {
                builder.Attachments.Add(name, data);
            }
            MimeMessage message = new MimeMessage();
            message.From.Add(MailboxAddress.Parse("alice@example.com"));
            message.To.Add(MailboxAddress.Parse("bob@example.com"));
            message.To.Add(MailboxAddress.Parse("carol@example.com"));
            message.Subject = "Files";
            message.Body = builder.ToMessageBody();
            return message;
        }

        /// <summary>
        /// a.zip holds x.exe and ok.zip does not, so only a.zip should be caught; the remove test
        /// shows this by keeping ok.zip.
        /// </summary>
        private static MimeMessage BadMessage(string body = "Hello", bool html = false)
        {
            return Message(body, html, ("a.zip", Zip("readme.txt", "x.exe")), ("ok.zip", Zip("readme.txt")));
        }

        /// <summary>
        /// The EmailMessage wraps this same MimeMessage, so the agent's changes are visible on the
        /// test's message afterwards.
        /// </summary>
        private static SmtpResponse Receive(MimeMessage message)
        {
            return Program.Receive(new EmailMessage(message));
        }

        /// <summary>
        /// Serializes the whole message, headers and boundaries included, so a comparison catches
        /// any change.
        /// </summary>
        private static string Text(MimeMessage message)
        {
            MemoryStream stream = new MemoryStream();
            message.WriteTo(stream);
            return Encoding.UTF8.GetString(stream.ToArray());
        }

        [Fact]
        public void HarmlessMessagesAreDeliveredUnchanged()
        {
            // Covers a harmless archive and a message with no attachments at all.
            foreach (MimeMessage message in new[] { Message("Hello", false, ("ok.zip", Zip("readme.txt"))), Message("Hello", false) })
            {
                string before = Text(message);
                Assert.Null(Receive(message));
                Assert.Equal(before, Text(message));
            }
        }

        [Fact]
        public void ExeInZipIsRejectedByDefault()
        {
            // With no registry values the reaction is rejection; Assert.Same requires the shared
            // static response object.
            Assert.Same(SmtpResponse.RcptNotFound, Receive(BadMessage()));

            // With From emptied, the message is rejected even though its only archive is harmless.
            MimeMessage noSender = Message("Hello", false, ("ok.zip", Zip("readme.txt")));
            noSender.From.Clear();
            Assert.Same(SmtpResponse.RcptNotFound, Receive(noSender));
        }

        [Fact]
        public void RemoveReactionRemovesBadArchivesAndMarksSubjectAndBody()
        {
            // Traced through BadMessage: {deletedlist} gives "a.zip; " (each name followed by ";
            // "), {to} gives both recipients in the same form, {attach_count} gives 2 (the count
            // before removal), and {fulllist} gives every attachment name.
            SetValues("iReaction", MyConfig.Config.REACTION_REMOVE_ATTACH,
                "sSubjectText", "[{deletedlist}] ", "sBodyText", "{from} to {to}: {attach_count} of {fulllist}");
            MimeMessage message = BadMessage("Hello");

            Assert.Null(Receive(message));
            Assert.Equal(new[] { "ok.zip" }, message.Attachments.Select(a => ((MimePart)a).FileName));
            Assert.Equal("[a.zip; ] Files", message.Subject);
            string mark = "alice@example.com to bob@example.com; carol@example.com; : 2 of a.zip; ok.zip; ";
            // The plain body gets a dashed line, then the mark text and then the original text,
            // with no line break after the mark. Line endings are normalized before the
            // comparison.
            Assert.Equal("-------------\n" + mark + "Hello", message.TextBody.Replace("\r\n", "\n"));
        }

        [Fact]
        public void HtmlBodyIsMarkedAfterHr()
        {
            SetValues("iReaction", MyConfig.Config.REACTION_REMOVE_ATTACH, "sBodyText", "Removed: {deletedlist}");
            MimeMessage message = BadMessage("<p>Hello</p>", true);

            Assert.Null(Receive(message));
            // An HTML body gets "<hr>" and the mark text in front of the original HTML.
            Assert.Equal("<hr>Removed: a.zip; <p>Hello</p>", message.HtmlBody);
        }

        [Fact]
        public void CopiesAreKeptInAttachmentsFolderUnderFreeName()
        {
            // A fresh folder in which "a.zip.eaap" already exists, so the copy of a.zip needs
            // another name.
            string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, "a.zip.eaap"), "taken");
            SetValues("bSaveAttachmentsToDisk", true, "sAttachmentsFolder", folder);
            MimeMessage message = BadMessage();
            ((MimePart)message.Attachments.First()).FileName = "../a.zip";

            // Saving copies does not change the default rejection. The "../a.zip" name lands
            // inside the folder, and because the plain name is taken it gets a "[0]" prefix. Only
            // the copy's length is compared with a newly built zip of the same entries.
            Assert.NotNull(Receive(message));
            Assert.Equal(Zip("readme.txt", "x.exe").Length, File.ReadAllBytes(Path.Combine(folder, "[0]a.zip.eaap")).Length);
            Directory.Delete(folder, true);
        }

        [Fact]
        public void CopiesGoToTmpAndAreKeptOnlyWhenAsked()
        {
            // File.Delete does not throw when the file is absent. With default settings the copy
            // made in tmp is not kept.
            string copy = Path.Combine(AppPath, "tmp", "a.zip.eaap");
            File.Delete(copy);
            Receive(BadMessage());
            Assert.False(File.Exists(copy));

            // The copy is kept when saving is asked for, and with the configured folder absent it
            // stays in tmp.
            SetValues("bSaveAttachmentsToDisk", true, "sAttachmentsFolder", Path.Combine(AppPath, "missing"));
            Receive(BadMessage());
            Assert.True(File.Exists(copy));
            File.Delete(copy);
        }

        [Fact]
        public async Task ReportIsMailedWithCopies()
        {
            // The server setting names only a host, so the listener takes port 25. The report
            // addresses are split on ";", and the removed archive goes into the report as a copy.
            SetValues("bSendReport", true, "sSMTPServer", IPAddress.Loopback.ToString(), "sSenderAddress", "eaap@example.com",
                "sReportAddresses", "admin@example.com;security@example.com", "sReportSubject", "Removed {deletedlist}!",
                "bIncludeAttachToReport", true);
            TcpListener listener = new TcpListener(IPAddress.Loopback, 25);
            listener.Start();
            // Serve runs on a pool thread, because Receive sends the report while it runs and so
            // needs a server answering at the same time.
            Task<string> server = Task.Run(() => Serve(listener));

            MimeMessage message = BadMessage();
            message.To.Clear();
            Receive(message);
            // If the agent never connected, stopping the listener makes AcceptTcpClient throw, and
            // the await rethrows the error.
            listener.Stop();
            string received = await server;

            Assert.Contains("RCPT TO:<admin@example.com>", received);
            Assert.Contains("RCPT TO:<security@example.com>", received);
            // Skips "DATA" and its CRLF (6 characters). The rest is the report as sent, without
            // the "." terminator, which Serve does not record.
            int data = received.IndexOf("DATA\r\n") + 6;
            MimeMessage report = MimeMessage.Load(new MemoryStream(Encoding.ASCII.GetBytes(received.Substring(data))));
            Assert.Equal("Removed a.zip; !", report.Subject);
            // The report's attachment carries the removed archive's name with ".eaap" added.
            Assert.Equal(new[] { "a.zip.eaap" }, report.Attachments.Select(a => ((MimePart)a).FileName));
        }

        // Answers just enough SMTP for one mail and returns all that the client sent.
        private static string Serve(TcpListener listener)
        {
            using (TcpClient client = listener.AcceptTcpClient())
            {
                StreamReader reader = new StreamReader(client.GetStream());
                StreamWriter writer = new StreamWriter(client.GetStream()) { AutoFlush = true, NewLine = "\r\n" };
                StringBuilder received = new StringBuilder();
                writer.WriteLine("220 localhost");
                string line;
                while ((line = reader.ReadLine()) != null && !line.StartsWith("QUIT"))
                {
                    received.Append(line + "\r\n");
                    if (line.StartsWith("DATA"))
                    {
                        writer.WriteLine("354 go on");
                        while ((line = reader.ReadLine()) != ".")
                        {
                            received.Append(line + "\r\n");
                        }
                    }
                    writer.WriteLine("250 ok");
                }
                writer.WriteLine("221 bye");
                return received.ToString();
            }
        }

        [Fact]
        public void LogLinesFollowLogType()
        {
            // The log is eaap.log in the app folder. LOG_NONE writes no file, LOG_MINIMUM writes
            // tagged lines such as [PME] but no [DBG] lines, and LOG_DEBUG writes the LogType
            // value it read.
            string log = Path.Combine(AppPath, "eaap.log");
            File.Delete(log);
            SetValues("iLogType", MyConfig.Config.LOG_NONE);
            Receive(BadMessage());
            Assert.False(File.Exists(log));

            SetValues("iLogType", MyConfig.Config.LOG_MINIMUM);
            Receive(BadMessage());
            string minimum = File.ReadAllText(log);
            Assert.Contains("[PME]\tSender: alice@example.com", minimum);
            Assert.DoesNotContain("[DBG]", minimum);

            File.Delete(log);
            SetValues("iLogType", MyConfig.Config.LOG_DEBUG);
            Receive(BadMessage());
            Assert.Contains("LogType=3", File.ReadAllText(log));
        }

        [Fact]
        public void ArchiveRules()
        {
            // A tar.gz holding an exe is caught, and a .zip that cannot be read as a zip is
            // rejected. C source and a .r file pass.
            byte[] tarGz = Archive(ArchiveType.Tar, CompressionType.GZip, "x.exe");
            Assert.NotNull(Receive(Message("Hello", false, ("a.tar.gz", tarGz))));
            Assert.NotNull(Receive(Message("Hello", false, ("a.zip", Encoding.ASCII.GetBytes("not a zip")))));
            Assert.Null(Receive(Message("Hello", false, ("src.zip", Zip("main.c")), ("analysis.r", Encoding.ASCII.GetBytes("x <- 1")))));

            // With 49 text files, x.exe is the 50th entry and the message is rejected; with 50
            // text files, x.exe is the 51st entry and the message is delivered.
            string[] names = Enumerable.Range(1, 49).Select(i => i + ".txt").ToArray();
            Assert.NotNull(Receive(Message("Hello", false, ("a.zip", Zip(names.Concat(new[] { "x.exe" }).ToArray())))));
            Assert.Null(Receive(Message("Hello", false, ("a.zip", Zip(names.Concat(new[] { "50.txt", "x.exe" }).ToArray())))));
        }
    }
}
