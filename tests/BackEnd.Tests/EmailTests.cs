/*
 * Exercises clsEmailSMTP end to end. Each test builds a fully set client with NewEmail, changes
 * one or more settings, calls SendEmail, then reads the Maildir's new folder to see what the SMTP
 * server stored. A test finds its own message by a subject that carries a fresh GUID, so messages
 * left in the same folder by earlier runs or other tests do not disturb the match. SendEmail
 * answers "OK" on success and a message text on failure. The last test also counts the folder's
 * files to show that a send refused by a local check stores nothing.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using garbeRo;
using Xunit;

namespace BackEnd.Tests
{
    // Sends through clsEmailSMTP to the SMTP stand-in that test.sh starts; each message it accepts
    // lands as one file in the Maildir named by BACKEND_MAILBOX.
    public class EmailTests
    {
        /// <summary>
        /// Falls back to a relative "mailbox" folder when BACKEND_MAILBOX is unset; Maildir puts
        /// newly delivered messages under its new subfolder.
        /// </summary>
        static readonly string sMailbox = Path.Combine(Environment.GetEnvironmentVariable("BACKEND_MAILBOX") ?? "mailbox", "new");

        /// <summary>
        /// Gives 0 rather than throwing when the folder does not exist yet, as before the first
        /// delivery.
        /// </summary>
        static int MailCount()
        {
            return Directory.Exists(sMailbox) ? Directory.GetFiles(sMailbox).Length : 0;
        }

        /// <summary>
        /// Fills every setting that SendEmail checks, so a test that blanks or spoils one of them
        /// sees only that one check fail.
        /// </summary>
        static clsEmailSMTP NewEmail()
        {
            clsEmailSMTP oEmail = new clsEmailSMTP();
            oEmail.SetSMTPServer("localhost");
            oEmail.SetEmailFrom("till@shop.example");
            oEmail.SetEmailTo("owner@shop.example");
            oEmail.SetOverridingSMTPUsername("till");
            oEmail.SetOverridingSMTPPassword("secret");
            return oEmail;
        }

        [Fact]
        public void SendEmail_DeliversEveryPart()
        {
            // A GUID in the file name keeps runs from sharing or overwriting one attachment file.
            string sAttachment = Path.Combine(Path.GetTempPath(), "receipt-" + Guid.NewGuid().ToString("N") + ".txt");
            File.WriteAllText(sAttachment, "Receipt 42");
            string sSubject = "Receipt " + Guid.NewGuid().ToString("N");

            clsEmailSMTP oEmail = NewEmail();
            oEmail.SetEmailFromDisplayName("Corner Shop");
            oEmail.SetEmailTo("owner@shop.example,accounts@shop.example");
            oEmail.SetEmailCC("manager@shop.example");
            oEmail.SetEmailBCC("audit@shop.example");
            oEmail.SetEmailSubject(sSubject);
            oEmail.SetEmailBody("<p>Total <b>12.50</b></p>");
            oEmail.SetEmailBodyIsHTML(true);
            oEmail.SpecifyNumberOfAttachments(1);
            oEmail.SetEmailAttachments(new[] { sAttachment });

            Assert.Equal("OK", oEmail.SendEmail());

            // Single both picks out this test's message and fails if the server stored it twice.
            string sMessage = Directory.GetFiles(sMailbox).Select(File.ReadAllText).Single(s => s.Contains(sSubject));
            // The headers end at the first blank line; the test expects the stored file to use
            // bare LF line endings, so it looks for two LFs rather than CRLFs.
            string sHeaders = sMessage.Substring(0, sMessage.IndexOf("\n\n", StringComparison.Ordinal));
            Assert.Contains("From: \"Corner Shop\" <till@shop.example>", sHeaders);
            // The two To addresses, given comma-separated with no space, are expected back joined
            // by a comma and a space.
            Assert.Contains("owner@shop.example, accounts@shop.example", sHeaders);
            Assert.Contains("Cc: manager@shop.example", sHeaders);
            // The X-RcptTo header lists the envelope recipients. A BCC address must appear there
            // and nowhere else in the headers, which the next check tests after cutting this line
            // out.
            string sRcptTo = sHeaders.Split('\n').Single(l => l.StartsWith("X-RcptTo:"));
            foreach (string sRcpt in new[] { "owner@", "accounts@", "manager@", "audit@" })
                Assert.Contains(sRcpt, sRcptTo);
            Assert.DoesNotContain("audit@", sHeaders.Replace(sRcptTo, ""));
            // An HTML body is expected to go out with a plain-text part made from it with the tags
            // stripped, so <p>Total <b>12.50</b></p> becomes Total 12.50. Each pattern matches a
            // part's Content-Type line, its other header lines, a blank line and then the body.
            Assert.Matches("(?i)content-type: text/plain[^\n]*\n(.+\n)*\nTotal 12.50\n", sMessage);
            Assert.Matches("(?i)content-type: text/html[^\n]*\n(.+\n)*\n<p>Total <b>12.50</b></p>\n", sMessage);
            Assert.Contains(Path.GetFileName(sAttachment), sMessage);
        }

        [Fact]
        public void SendEmail_PlainTextBodyStaysPlain()
        {
            string sSubject = "Note " + Guid.NewGuid().ToString("N");
            clsEmailSMTP oEmail = NewEmail();
            oEmail.SetEmailSubject(sSubject);
            oEmail.SetEmailBody("Total: 12.50\r\nPaid by <card>");
            oEmail.SetEmailBodyIsHTML(false);

            Assert.Equal("OK", oEmail.SendEmail());

            string sMessage = Directory.GetFiles(sMailbox).Select(File.ReadAllText).Single(s => s.Contains(sSubject));
            // Splitting at the first blank line into at most two pieces gives the headers and the
            // whole body. The body is expected to be base64, and decoding it must give back the
            // CRLF and the angle brackets unchanged, with no HTML escaping.
            string[] sParts = sMessage.Split(new[] { "\n\n" }, 2, StringSplitOptions.None);
            Assert.Contains("Content-Type: text/plain", sParts[0]);
            Assert.Equal("Total: 12.50\r\nPaid by <card>", Encoding.UTF8.GetString(Convert.FromBase64String(sParts[1].Trim())));
        }

        [Fact]
        public void SendEmail_ChecksBeforeConnecting()
        {
            // Comparing this count with the one at the end shows that none of the refused sends
            // reached the server.
            int iBefore = MailCount();

            clsEmailSMTP oEmail = NewEmail();
            // A server name of one space is expected to count as not specified.
            oEmail.SetSMTPServer(" ");
            Assert.Equal("The SMTP server has not been specified.", oEmail.SendEmail());

            oEmail = NewEmail();
            oEmail.SetEmailFrom("");
            Assert.Equal("The 'Email from' address has not been specified.", oEmail.SendEmail());

            oEmail = NewEmail();
            oEmail.SetEmailTo("");
            Assert.Equal("The 'to' email address has not been specified.", oEmail.SendEmail());

            oEmail = NewEmail();
            // An address with no @ is refused as invalid, not as missing.
            oEmail.SetEmailTo("owner.shop.example");
            Assert.Equal("The 'to' email address is not valid.", oEmail.SendEmail());

            oEmail = NewEmail();
            oEmail.SetEmailCC("manager");
            // The error text ends with the offending address after a fixed separator.
            Assert.Equal("The following 'cc' email address is not valid: \n\rmanager", oEmail.SendEmail());

            oEmail = NewEmail();
            oEmail.SetEmailBCC("audit");
            Assert.Equal("The following 'bcc' email address is not valid: \n\raudit", oEmail.SendEmail());

            // A fresh GUID path that is never written, so the file cannot exist.
            string sMissing = Path.Combine(Path.GetTempPath(), "missing-" + Guid.NewGuid().ToString("N") + ".pdf");
            oEmail = NewEmail();
            oEmail.SpecifyNumberOfAttachments(1);
            oEmail.SetEmailAttachments(new[] { sMissing });
            Assert.Equal("The following Attachment file does not exist: \n\r" + sMissing, oEmail.SendEmail());

            Assert.Equal(iBefore, MailCount());
        }
    }
}
