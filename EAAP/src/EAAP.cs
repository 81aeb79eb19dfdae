/*
 * An Exchange SMTP receive agent that inspects each incoming message at end of data and flags
 * archive attachments containing a file with a listed executable extension. MyAgent reads a fresh
 * configuration for each message with attachments and passes the message to ProcessMessageEngine,
 * whose constructor classifies the attachments and builds a text log in mLog. For a flagged
 * message the agent saves the flagged archives to disk. Depending on the Reaction setting it then
 * either strips them and rewrites the subject and body, or leaves the message to be rejected. It
 * can also email a report, and it deletes the saved copies unless keeping them is configured.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Net;
using System.Net.Mail;
using System.IO;
using System.Text.RegularExpressions;
using SharpCompress.Readers;
using Microsoft.Exchange.Data.Transport;
using Microsoft.Exchange.Data.Transport.Email;
using Microsoft.Exchange.Data.Transport.Smtp;
using Microsoft.Exchange.Data.TextConverters;
using Microsoft.Exchange.Data.Globalization;
using System.Reflection;
using Attachment = Microsoft.Exchange.Data.Transport.Email.Attachment;

namespace EAAP
{
    public sealed class EAAPFactory : SmtpReceiveAgentFactory
    {
        /// <summary>
        /// Each call builds its own MyAgent, so the config and mEngine fields are not shared
        /// between agent instances.
        /// </summary>
        public override SmtpReceiveAgent CreateAgent(SmtpServer server)
        {
            return new MyAgent();
        }
    }

    public class MyAgent : SmtpReceiveAgent
    {
        /// <summary>
        /// After construction appPath holds the directory of the agent assembly, and logPath points
        /// to eaap.log inside it.
        /// </summary>
        public string appPath;
        public string logPath;

        /// <summary>
        /// Assigned in processMessage only for messages that have attachments; MyEndOfDataHandler
        /// and LogMessage read it afterwards.
        /// </summary>
        private MyConfig.Config config;
        private ProcessMessageEngine mEngine;

        public MyAgent()
        {
            // Location is the assembly file path; the next two lines reduce it to its directory so
            // the log and the default tmp folder sit beside the assembly.
            this.appPath = System.Reflection.Assembly.GetExecutingAssembly().Location;

            FileInfo fInfo = new FileInfo(this.appPath);
            this.appPath = fInfo.DirectoryName;
            this.logPath = Path.Combine(appPath, "eaap.log");

            OnEndOfData += new EndOfDataEventHandler(this.MyEndOfDataHandler);
        }

        private void MyEndOfDataHandler(ReceiveMessageEventSource source, EndOfDataEventArgs e)
        {
            // processMessage returns false for a flagged message or when the engine could not be
            // built; rejection then happens only if Reaction equals REACTION_REJECT, which is also
            // the value assumed when the setting is absent.
            if (!this.processMessage(e.MailItem.Message, e.SmtpSession))
            {
                if (config.Get("Reaction", MyConfig.Config.REACTION_REJECT) == MyConfig.Config.REACTION_REJECT)
                {
                    source.RejectMessage(SmtpResponse.RcptNotFound);
                }
            }
        }

        private bool processMessage(EmailMessage msg, SmtpSession smtpSession)
        {
            string tmpDir;
            // Messages without attachments pass before any configuration is read or anything is
            // logged.
            if (msg.Attachments.Count == 0) { return true; }
            
            config = new MyConfig.Config();

            LogMessage("[DBG]", "START", MyConfig.Config.LOG_DEBUG);
            LogMessage("[DBG]", "READED CONFIG:\r\n" + config._GetFullList(), MyConfig.Config.LOG_DEBUG);

            try
            {
				tmpDir = "";
                mEngine = null;
                // The configured AttachmentsFolder is used only when SaveAttachmentsToDisk is true
                // and that folder exists; for example, with SaveAttachmentsToDisk false, tmpDir
                // stays empty, Directory.Exists fails, and appPath\tmp is used.
                if (config.Get("SaveAttachmentsToDisk", false))
                {
					tmpDir = config.Get("AttachmentsFolder", "");
				}

				if (!Directory.Exists(tmpDir))
				{
					tmpDir = Path.Combine(appPath, "tmp");
				}

                mEngine = new ProcessMessageEngine(msg, smtpSession, config, tmpDir);
                // A clean message is left untouched; only the engine log is written before
                // returning true.
                if (!mEngine.isBadMessage)
                {
                    LogMessage("", mEngine.mLog, config.Get("LogType", MyConfig.Config.LOG_DEBUG), true);
                    return true;
                }
                // Flagged archives are saved before any change, so the report can attach them and
                // cleanup can find them; ChangeMessageSubjectAndBody itself does nothing in reject
                // mode.
                mEngine.RemoveBadAttachments();
                mEngine.ChangeMessageSubjectAndBody(config.Get("SubjectText", "[Dangerous attachment(s) deleted!] "), config.Get("BodyText", "[Dangerous attachment(s) deleted!] "));
            } catch (Exception e)
            {
                LogMessage("[ERR]", "error: " + e.Message, MyConfig.Config.LOG_DEBUG);
                // If the engine exists, an error in removal or rewriting falls through, so the
                // log, report and cleanup still run and false is returned.
                if (mEngine == null) { return false; }
            }

            // simpleString writes the accumulated multi-line log verbatim, since each engine line
            // already carries its own timestamp.
            LogMessage("", mEngine.mLog, config.Get("LogType", MyConfig.Config.LOG_DEBUG), true);

            if (config.Get("SendReport", false))
            {
                try
                {
                    MailMessage mail = new MailMessage();
                    mail.From = new MailAddress(config.Get("SenderAddress", ""));
                    // Addresses are separated by ';'; any piece that MailAddress cannot parse
                    // throws, and the catch below then skips the whole report.
                    String[] names = config.Get("ReportAddresses", "").Split(';');
                    foreach(string name in names)
                    {
                        LogMessage("[DBG]", "e-mail report to: " + name, MyConfig.Config.LOG_DEBUG);
                        mail.To.Add(new MailAddress(name));
                    }

                    mail.Subject = mEngine.replaceTemplates(config.Get("ReportSubject", "Exchange Attachment Archive Parser"));

                    // The default body applies only when ReportBody is unset: first To recipient,
                    // sender, subject, then the engine log.
                    String reportBody = config.Get("ReportBody", String.Format("Message to: {0}\r\nfrom: {1}\r\nsubject: {2}", (msg.To.Count > 0 ? msg.To[0].SmtpAddress : ""), msg.Sender.SmtpAddress, msg.Subject) + mEngine.mLog);
					mail.Body = mEngine.replaceTemplates(reportBody);
                    mail.IsBodyHtml = true;

                    // mSavedAttachments holds only flagged archives that saveAttachment wrote
                    // successfully.
                    if (config.Get("IncludeAttachToReport", false))
                    {
                        foreach (String fileName in mEngine.mSavedAttachments)
                        {
                            mail.Attachments.Add(new System.Net.Mail.Attachment(fileName));
                        }
                    }

                    SmtpClient smtp = new SmtpClient(config.Get("SMTPServer", ""));
                    smtp.Credentials = new System.Net.NetworkCredential(
                    config.Get("SMTPUser", ""),
                    config.Get("SMTPPassword", "")
                 );
                    smtp.DeliveryMethod = SmtpDeliveryMethod.Network;
                    smtp.Send(mail);
                    mail.Dispose();
                } catch (Exception e) {
                    LogMessage("[ERR]", "error: " + e.Message, MyConfig.Config.LOG_DEBUG);
                }
            }

            //cleanup
            try
            {
                // Deletion comes after the report so the copies are still on disk when they are
                // attached to it.
                if (!config.Get("SaveAttachmentsToDisk", false))
                {
                    //Remove files from tmp folder if not config.SaveAttachmentsToDisk
                    foreach (String fileName in mEngine.mSavedAttachments)
                    {
                        File.Delete(fileName);
                    }
                }

            } catch (Exception e)
            {
                LogMessage("[ERR]", "error: " + e.Message, MyConfig.Config.LOG_DEBUG);
            }

            LogMessage("[END]", "", MyConfig.Config.LOG_MINIMUM);
            // Every message that reaches this point is reported as flagged, whichever Reaction is
            // configured.
            return false;
        }

		private void LogMessage(String eventName, String message, int logLevel, bool simpleString = false)
		{
			// A line is written only when its level is at most the configured LogType; an empty
			// message writes nothing.
			if (logLevel > config.Get("LogType", MyConfig.Config.LOG_DEBUG)) { return; }
			if (message.Length == 0) { return; }

			// The log file is opened in append mode and closed again on each call.
			using (TextWriter w = File.AppendText(this.logPath))
			{
				if (!simpleString)
				{
					w.WriteLine(DateTime.Now.ToString() + "\t" + eventName + "\t" + message);
				} else
				{
					w.WriteLine(message);
				}
			}
		}
	}

    /// <summary>
    /// All classification happens in the constructor; callers then read the public lists and mLog,
    /// and call RemoveBadAttachments and ChangeMessageSubjectAndBody as needed.
    /// </summary>
    public class ProcessMessageEngine
    {
        private String mTempFolder = "";
        private EmailMessage mMsg;
        private SmtpSession mSmtpSession;
        private MyConfig.Config mConfig;

        public String mLog = "";
        /// <summary>
        /// Cached from the configuration in the constructor and used by Log as the level threshold.
        /// </summary>
        private int mLogType = MyConfig.Config.LOG_DEBUG;

		/// <summary>
		/// Semicolon-separated, lowercased extension lists with leading dots, compared against
		/// Path.GetExtension output.
		/// </summary>
		private String mArchivesExts = "";
		private String mBadExts = "";

        private List<String> mRecipientsList = new List<String>();

        public String mFrom = "";
        public String mFromIP = "";
        public String mSubject = "";

        public int mAttachCount;
		/// <summary>
		/// mAttachedFiles holds every attachment name, mAttachedArchives those with an archive
		/// extension, mAttachedBADArchives the flagged archives, and mSavedAttachments the disk
		/// paths of saved copies.
		/// </summary>
		public List<String> mAttachedFiles = new List<String>();
		public List<String> mAttachedArchives = new List<String>();
        public List<String> mAttachedBADArchives = new List<String>();
        public List<String> mSavedAttachments = new List<String>();

        /// <summary>
        /// One flagged archive is enough to mark the whole message.
        /// </summary>
        public bool isBadMessage { get { return mAttachedBADArchives.Count > 0; } }

        public ProcessMessageEngine(EmailMessage msg, SmtpSession smtpSession, MyConfig.Config config, String tempFolder)
        {
			mMsg = msg;
			mSmtpSession = smtpSession;
			mConfig = config;
            mTempFolder = tempFolder;

            mLogType = mConfig.Get("LogType", MyConfig.Config.LOG_DEBUG);

            // Lowercasing both the lists and the attachment extensions makes the match
            // case-insensitive; "Report.ZIP" yields ".zip" and matches.
            this.mArchivesExts = mConfig.Get("ArchType", ".zip;.rar;.7z;.tar;.gzip;.gz;.bzip2").ToLower();
            this.mBadExts = mConfig.Get("WrongFiles", ".com;.exe;.cmd;.bat;.lnk;.msi;.ps1").ToLower();

            this.Log("[DBG]", "ProcessMessageEngine started.", MyConfig.Config.LOG_DEBUG);
            this.Log("[DBG]", "mArchivesExts = " + mArchivesExts, MyConfig.Config.LOG_DEBUG);
            this.Log("[DBG]", "mBadExts = " + mBadExts, MyConfig.Config.LOG_DEBUG);

            this.mFrom = msg.Sender.SmtpAddress;
            this.Log("[PME]", "Sender: " + this.mFrom, MyConfig.Config.LOG_MINIMUM);

            this.Log("[DBG]", "SMTP Domain: " + mSmtpSession.HelloDomain, MyConfig.Config.LOG_DEBUG);
            this.Log("[DBG]", "SMTP External IP: " + mSmtpSession.LastExternalIPAddress, MyConfig.Config.LOG_DEBUG);

            foreach (var recipient in msg.To)
            {
                mRecipientsList.Add(recipient.SmtpAddress);
            }
            this.Log("[PME]", "Recipients:" + getRecipientsString("; "), MyConfig.Config.LOG_MINIMUM);

            this.mSubject = msg.Subject;
            this.Log("[PME]", "Subject:" + this.mSubject, MyConfig.Config.LOG_MINIMUM);

            this.mAttachCount = msg.Attachments.Count;

            String attachExt;

            foreach (Attachment attach in msg.Attachments)
            {
                // Only the last extension counts: "data.tar.gz" gives ".gz", which is in the
                // default list.
                attachExt = Path.GetExtension(attach.FileName.ToLower()).Trim();
				mAttachedFiles.Add(attach.FileName);
                // Membership is an exact match on split items; a name without an extension is
                // skipped by the length check.
                if (attachExt.Length > 0 && this.mArchivesExts.Split(';').Contains(attachExt))
                {
					mAttachedArchives.Add(attach.FileName);
                    try
                    {
                        if (this.processArchive(attach))
                        {
                            mAttachedBADArchives.Add(attach.FileName);
                        }
                    } catch (Exception e)
                    {
                        // Any exception while reading, such as content the reader cannot parse,
                        // also marks the archive as flagged.
                        Log("[ERR]", "Error: " + e.Message, MyConfig.Config.LOG_DEBUG);
                        mAttachedBADArchives.Add(attach.FileName);
                    }
				}
			}

			Log("[DBG]", "Attachments: " + listToString(mAttachedFiles, "; "), MyConfig.Config.LOG_DEBUG);
			Log("[DBG]", "Attached archives: " + listToString(mAttachedArchives, "; "), MyConfig.Config.LOG_DEBUG);
			Log("[DBG]", "Dangerous archives: " + listToString(mAttachedBADArchives, "; "), MyConfig.Config.LOG_DEBUG);
		}

		public void RemoveBadAttachments()
		{
			int i = 0;
			// i advances only when nothing is removed, because removing an item shifts later
			// attachments down into slot i.
			while (i < this.mMsg.Attachments.Count)
			{
				// Matching is by file name, so an unflagged attachment with the same name as a
				// flagged one is treated the same way.
				if (this.mAttachedBADArchives.IndexOf(this.mMsg.Attachments[i].FileName) < 0)
				{
					i++;
				} else
				{
					this.Log("[DBG]", "Save attachment to disk: " + this.mMsg.Attachments[i].FileName, MyConfig.Config.LOG_DEBUG);
					this.saveAttachment(this.mMsg.Attachments[i]);

					if (mConfig.Get("Reaction", MyConfig.Config.REACTION_REJECT) != MyConfig.Config.REACTION_REJECT)
					{
						this.Log("[PME]", "Remove attachment: " + this.mMsg.Attachments[i].FileName, MyConfig.Config.LOG_FULL);
						this.mMsg.Attachments.Remove(this.mMsg.Attachments[i]);
					} else
					{
						// In reject mode the flagged attachment is saved but kept in the message.
						i++;
					}
				}
			}
		}

		private void saveAttachment(Attachment attach)
        {
            Stream sAttachArchive;
            String archFile = ".eaap";

            if (!Directory.Exists(mTempFolder))
            {
                Directory.CreateDirectory(mTempFolder);
            }

            // Path.GetFileName drops any directory parts of the attachment name, so the copy lands
            // in mTempFolder with a ".eaap" suffix.
            String newFileName = Path.Combine(mTempFolder, Path.GetFileName(attach.FileName) + archFile);
            int i = 0; 
            // On a clash, a counter prefix is tried: if a.zip.eaap exists, then [0]a.zip.eaap is
            // tried, then [1]a.zip.eaap, and so on.
            while (File.Exists(newFileName))
            {
                newFileName = Path.Combine(mTempFolder, String.Format("[{0}]{1}", i, Path.GetFileName(attach.FileName) + archFile));
                i++;
            }
            Log("[DBG]", "New attachment file name: " + newFileName, MyConfig.Config.LOG_DEBUG);

            attach.TryGetContentReadStream(out sAttachArchive);

            try
            {
                FileStream fs = new FileStream(newFileName, FileMode.Create);
                sAttachArchive.CopyTo(fs);

                sAttachArchive.Close();
                fs.Close();

                // A path is recorded only after a complete copy, so a failed write is neither
                // attached to the report nor deleted later.
                mSavedAttachments.Add(newFileName);
            }
            catch (Exception e)
            {
                Log("[ERR]", "error: " + e.Message, MyConfig.Config.LOG_DEBUG);
            }
        }

        private bool processArchive(Attachment attach)
        {
            bool res = false;

            Stream sAttachArchive;
			// The MimePart stream supplies the decoded attachment content, which ReaderFactory
			// inspects to detect the archive format.
			attach.MimePart.TryGetContentReadStream(out sAttachArchive);

			// LeaveStreamOpen keeps the stream open for the reader; it is closed explicitly after
			// the loop.
			IReader reader = ReaderFactory.Open(sAttachArchive, new ReaderOptions { LeaveStreamOpen = true });
            int iterations = 0;

            // Only the first 50 file entries are examined; directory entries do not count toward
            // that limit.
            while (reader.MoveToNextEntry() && (iterations < 50))
            {
                if (!reader.Entry.IsDirectory)
                {
                    iterations += 1;
                    // Entry.Key is the path inside the archive, so the extension comes from its
                    // last segment.
                    String badExt = Path.GetExtension(reader.Entry.Key).ToLower().Trim();
                    if (badExt.Length > 0 && this.mBadExts.Split(';').Contains(badExt))
                    {
                        res = true;
                        break;
                    }
                }
            }

            sAttachArchive.Close();
            return res;
        }

        public String getRecipientsString(String separator)
        {
            return listToString(mRecipientsList, separator);
        }

		/// <summary>
		/// Each item is followed by the separator, the last one included: ["a","b"] with "; " gives
		/// "a; b; "; an empty list gives "".
		/// </summary>
		private String listToString(List<String> list, String separator)
		{
			String r = "";
			foreach (String item in list)
			{
				r = r + item + separator;
			}
			return r;
		}

        public void ChangeMessageSubjectAndBody(String addToSubject, String addToBody)
        {
            // In reject mode the message will be refused, so its subject and body are left
            // unchanged.
            if (mConfig.Get("Reaction", MyConfig.Config.REACTION_REJECT) == MyConfig.Config.REACTION_REJECT) { return; }

            mMsg.Subject = replaceTemplates(addToSubject) + mMsg.Subject;

            String textToAdd = replaceTemplates(addToBody);

            // The separator matches the body format: a horizontal rule for HTML, a dashed line
            // otherwise.
            if (mMsg.Body.BodyFormat.Equals(BodyFormat.Html))
            {
                textToAdd = "<hr>" + textToAdd;
            }
            else
            {
                textToAdd = "-------------\r\n" + textToAdd;
            }

            //Append a Text String To The Email_Message Body
            Body b = mMsg.Body;
            Stream inputStream = b.GetContentReadStream();
            Stream outputStream = b.GetContentWriteStream();

            // Make a Charset Encoding Object from the Body Property
            System.Text.Encoding bodyEncoding = Charset.GetEncoding(b.CharsetName);

            // Make a TextToTextConverter instance
            TextToText converter = new TextToText();

            converter.InputEncoding = bodyEncoding;
            converter.HeaderFooterFormat = HeaderFooterFormat.Html;

            // The converter copies the existing body from the read stream to the write stream,
            // placing this text before it as an HTML-format header.
            converter.Header = textToAdd;

            converter.Convert(inputStream, outputStream);

            outputStream.Close();
            inputStream.Close();
        }

        public String replaceTemplates(String inStr)
        {
            // Placeholders match case-insensitively, so {FROM} also works; in .NET regex, a brace
            // not followed by digits is a literal.
            inStr = Regex.Replace(inStr, @"{to}", this.getRecipientsString("; "), RegexOptions.IgnoreCase);
            inStr = Regex.Replace(inStr, @"{from}", this.mFrom, RegexOptions.IgnoreCase);
            inStr = Regex.Replace(inStr, @"{subject}", this.mSubject, RegexOptions.IgnoreCase);
            inStr = Regex.Replace(inStr, @"{attach_count}", this.mAttachCount.ToString(), RegexOptions.IgnoreCase);
            // {fulllist} lists every attachment name and {deletedlist} the flagged archives, each
            // name followed by "; ".
            inStr = Regex.Replace(inStr, @"{fulllist}", this.listToString(this.mAttachedFiles, "; "), RegexOptions.IgnoreCase);
            inStr = Regex.Replace(inStr, @"{deletedlist}", this.listToString(this.mAttachedBADArchives, "; "), RegexOptions.IgnoreCase);

            return inStr;
        }

        private void Log(String eventName, String message, int logLevel)
        {
            // Uses the same threshold rule as MyAgent.LogMessage; entries are joined with CRLF,
            // with no leading line break.
            if (logLevel > mLogType) { return; }

            if (mLog.Length > 0) { mLog += "\r\n"; }

            this.mLog += DateTime.Now.ToString() + "\t" + eventName + "\t" + message;
		}
    }
}
