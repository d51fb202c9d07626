using System;
using System.Net;
using System.Net.Mail;
using System.Text;
using System.Text.RegularExpressions;
using System.IO;

namespace garbeRo
{
    /// <summary>
    /// Provides a class for setting the required parameters in order to send an email using Simple Mail Transfer Protocol.
    /// To use this class, do the following:
    /// 1. Set the 'To' email address using SetEmailTo.
    /// 2. Set the 'From' email address using SetEmailFrom.
    /// 3. Set the subject of the message using SetEmailSubject.
    /// 4. Set the body of the message using SetEmailBody.
    /// 5. Optionally, add a CC email address using SetEmailCC.
    /// 6. Optionally, add a BCC email address using SetEmailBCC.
    /// 7. Optionally, add attachments using SpecifyNumberOfAttachments and SetEmailAttachments.
    /// 8. Optionally, override the SMTP username and password using the SetOverridingSMTPUsername and SetOverridingSMTPPassword
    /// 9. Call the SendEmail method to send the email.
    /// </summary>
    public class clsEmailSMTP : IDisposable
    {
        //for attachments we will resize the array to hold this many spots for attachment path
        private int iNumAttachments;

        //other variables
        private bool bEnableSSL;
        private bool bEmailBodyIsHTML;

        private bool disposed = false;
        #region Private Member Variables

        private string sEmailTo = String.Empty;
        private string sEmailFrom = String.Empty;
        private string sEmailFromDisplayName = String.Empty;
        private string sEmailCC = String.Empty;
        private string sEmailBCC = String.Empty;
        private string sEmailSubject = String.Empty;
        private string sEmailBody = String.Empty;
        private string[] sEmailAttachments = new string[0];
        private string sSMTPServer = String.Empty;
        
        private string sOverridingSMTPUsername = String.Empty;
        private string sOverridingSMTPPassword = String.Empty;

        #endregion

        /// <summary>
        /// Set the email address to send the email to.
        /// </summary>
        /// <param name="To">The email address. This method does not check validity.</param>
        public void SetEmailTo(string To)
        {
            this.sEmailTo = To;
        }

        /// <summary>
        /// Set the email address that the email is being sent from.
        /// </summary>
        /// <param name="From">The email address. This method does not check validity.</param>
        public void SetEmailFrom(string From)
        {
            this.sEmailFrom = From;
        }

        /// <summary>
        /// Set the email address display name that the email is being sent from.
        /// </summary>
        /// <param name="FromDisplayName">The email address display name to be sent as string literal.</param>
        public void SetEmailFromDisplayName(string FromDisplayName)
        {
            this.sEmailFromDisplayName = FromDisplayName;
        }

        /// <summary>
        /// Set the email address that should be cc'd for the email message.
        /// </summary>
        /// <param name="CC">The email address. This method does not check validity.</param>
        public void SetEmailCC(string CC)
        {
            this.sEmailCC = CC;
        }

        /// <summary>
        /// Set the email address that should be bcc'd for the email message.
        /// </summary>
        /// <param name="BCC">The email address. This method does not check validity.</param>
        public void SetEmailBCC(string BCC)
        {
            this.sEmailBCC = BCC;
        }

        /// <summary>
        /// Set the subject for the message.
        /// </summary>
        /// <param name="Subject">The subject as a string literal.</param>
        public void SetEmailSubject(string Subject)
        {
            this.sEmailSubject = Subject;
        }

        /// <summary>
        /// Set the body for the message.
        /// </summary>
        /// <param name="Body">The body as a string literal.</param>
        public void SetEmailBody(string Body)
        {
            this.sEmailBody = Body;
        }

        /// <summary>
        /// Only positive counts resize the attachment array; zero or a negative count leaves it as
        /// is, and the send loops then add no attachments. The count must match the later array,
        /// since SetEmailAttachments reads exactly this many entries.
        /// </summary>
        public void SpecifyNumberOfAttachments(int NumAttachments)
        {
            this.iNumAttachments = NumAttachments;
            if (this.iNumAttachments > 0) Array.Resize(ref this.sEmailAttachments, this.iNumAttachments);
        }
        /// <summary>
        /// Set an *array* of attachment full paths that should be attached 
        /// to the email message.
        /// </summary>
        /// <param name="Attachments">For example: [] = {"C:\MyPic.jpg", "C:\MyPic2.jpg"}</param>
        public void SetEmailAttachments (string[] Attachments)
        {
            // Copies exactly iNumAttachments entries, so SpecifyNumberOfAttachments must be called
            // first; a shorter Attachments array throws IndexOutOfRangeException, and extra
            // entries are ignored.
            for (int a = 0; a < this.iNumAttachments; a++)
            {
                sEmailAttachments[a] = Attachments[a];
            }
        }

        /// <summary>
        /// Set the SMTP server to be used to send the email.
        /// </summary>
        /// <param name="ServerName">The server name. This method does not check validity.</param>
        public void SetSMTPServer(string ServerName)
        {
            sSMTPServer = ServerName;
        }

        /// <summary>
        /// Specify whether or not to use SSL when communicating to
        /// the SMTP server.
        /// </summary>
        /// <param name="Enable">true or false.</param>
        public void SetEnableSSL(bool Enable)
        {
            this.bEnableSSL = Enable;
        }

        /// <summary>
        /// Specify whether or not to treat the body as HTML code (if not, 
        /// it will be a plaintext message).
        /// </summary>
        /// <param name="IsHTML">true or false.</param>
        public void SetEmailBodyIsHTML(bool IsHTML)
        {
            this.bEmailBodyIsHTML = IsHTML;
        }

        /// <summary>
        /// Specify a username to use instead of the default network credentials, if required
        /// by your SMTP server relay.
        /// </summary>
        /// <param name="Username">Username as a string literal. If empty, the default network
        /// credentials are used.</param>
        public void SetOverridingSMTPUsername (string Username)
        {
            sOverridingSMTPUsername = Username;
        }

        /// <summary>
        /// Specify a password to use instead of the default network credentials, if required
        /// by your SMTP server relay.
        /// </summary>
        /// <param name="Password">Password as a string literal. Defaults to empty, using the default
        /// network credentials instead.</param>
        public void SetOverridingSMTPPassword(string Password)
        {
            sOverridingSMTPPassword = Password;
        }

        /// <summary>
        /// Send the email with the parameters specified with the other methods.
        /// </summary>
        /// <returns>"OK" on success, otherwise an error message.</returns>
        public string SendEmail()
        {
            //perform some initial error checking
            if (sSMTPServer.Trim() == String.Empty)
                return "The SMTP server has not been specified.";
            if (sEmailFrom.Trim() == String.Empty)
                return "The 'Email from' address has not been specified.";
            if (sEmailTo.Trim() == String.Empty)
                return "The 'to' email address has not been specified.";
            // The checks only look for an '@'; full parsing happens in the MailAddress code inside
            // the try block, whose failures come back as the exception message.
            if (sEmailTo.IndexOf("@") == -1)
                return "The 'to' email address is not valid.";
            if (sEmailCC.Trim() != String.Empty && sEmailCC.IndexOf("@") == -1)
                return "The following 'cc' email address is not valid: \n\r" + sEmailCC;
            if (sEmailBCC.Trim() != String.Empty && sEmailBCC.IndexOf("@") == -1)
                return "The following 'bcc' email address is not valid: \n\r" + sEmailBCC;

            //see if any attachments exist
            for (int i = 0; i < iNumAttachments; i++)
            {
                // File.Exists returns false for a null path as well, so an unset slot is reported
                // here rather than failing later in the Attachment constructor.
                if (!File.Exists(sEmailAttachments[i]))
                    return "The following Attachment file does not exist: \n\r" + sEmailAttachments[i];
            }

            string ReturnValue;
            //use TLS 1.2 for secure email
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            // The process-wide protocol setting is assigned before any client or message is
            // created; it affects every other HTTPS or SMTP connection in the process, not just
            // this send.
            MailMessage oMail = new MailMessage();
            SmtpClient oSMTP = new SmtpClient();
            try
            {
                // To, CC and BCC each accept a comma-separated list, because
                // MailAddressCollection.Add parses several addresses from one string.
                oMail.To.Add(this.sEmailTo);
                
                // An empty display name leaves only the address in the From header.
                oMail.From = new MailAddress(this.sEmailFrom, this.sEmailFromDisplayName);

                if (this.sEmailCC.Trim() != String.Empty)
                    oMail.CC.Add(this.sEmailCC);

                if (this.sEmailBCC.Trim() != String.Empty)
                    oMail.Bcc.Add(this.sEmailBCC);

                oMail.Subject = this.sEmailSubject;
                oMail.Body = this.sEmailBody;

                //set some other options  
                oMail.BodyEncoding = Encoding.UTF8;
                oMail.IsBodyHtml = bEmailBodyIsHTML;

                //add in a plain-text alternative
                AlternateView txtView = AlternateView.CreateAlternateViewFromString(
                    Regex.Replace(sEmailBody, @"<(.|\n)*?>", string.Empty),
                    null, "text/plain");

                //create an HTML view
                AlternateView htmlView = AlternateView.CreateAlternateViewFromString(
                    sEmailBody,
                    null, "text/html");

                //add them to the message; a plain-text body goes as it is, with no views
                if (bEmailBodyIsHTML)
                {
                    oMail.AlternateViews.Add(txtView);
                    // Order matters: mail clients show the last alternative they support, so the HTML
                    // view must come after the plain-text view.
                    oMail.AlternateViews.Add(htmlView);
                }

                //add the attachments if any
                for (int i = 0; i < this.iNumAttachments; i++)
                {
                    oMail.Attachments.Add(new System.Net.Mail.Attachment(this.sEmailAttachments[i]));
                }
                
                //set the smtp server
                oSMTP.Host = this.sSMTPServer;
                
                //set if we should use ssl or not
                oSMTP.EnableSsl = this.bEnableSSL;

                //check if there is a credentials override; if not, then use the default network credentials
                if (sOverridingSMTPUsername == String.Empty ||
                    sOverridingSMTPPassword == String.Empty)
                {
                    oSMTP.UseDefaultCredentials = true;
                    oSMTP.Credentials = CredentialCache.DefaultNetworkCredentials;
                }
                else
                {
                    oSMTP.UseDefaultCredentials = false;
                    oSMTP.Credentials = new NetworkCredential(sOverridingSMTPUsername, sOverridingSMTPPassword);
                }

                //send the email
                oSMTP.Send(oMail);
                // Callers test for this exact string; any other return value is an error text.
                ReturnValue = "OK";
            }
            catch (SmtpException e)
            {
                // Both handlers only capture the message, so the caller cannot tell an SMTP
                // failure from an address or file error except by the text.
                ReturnValue = e.Message;
            }
            catch (Exception e)
            {
                ReturnValue = e.Message;
            }

            //clean up
            oSMTP.Dispose();
            oMail.Dispose();
            
            return ReturnValue;

        }
        /// <summary>
        /// Implementation for IDisposable Interface
        /// </summary>
        /// <param name="disposing"></param>
        protected virtual void Dispose(bool disposing)
        {
 	        // Only the flag is set; this class holds no unmanaged resources, because the client
 	        // and message are created and disposed inside SendEmail.
 	        if(!this.disposed)
            {
                this.disposed = true;
            }
        }

        public void Dispose()
        {
            Dispose(true);
        }
    }
}
