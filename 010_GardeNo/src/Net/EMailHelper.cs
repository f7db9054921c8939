/*
 * Sends plain-text or HTML mail over SMTP, using a server, port, SSL flag, sender address and
 * optional credentials that are fixed at construction. The single-recipient SendMail wraps its
 * addresses into arrays and passes them to the array overload. That overload builds the message,
 * opens a fresh SmtpClient for each send and disposes both afterwards.
 */
using System;
using System.Net;
using System.Net.Mail;

namespace GardeNo.Net
{
    public class EMailHelper : IDisposable
    {
        public string SMTPServer { get; }

        public int SMTPPort { get; }

        public bool SMTPSSL { get; }

        public string SMTPUser { get; }

        public string EMailAddress { get; }

        public string SMTPPassword { get; }

        /// <summary>
        /// True only when both a server and a sender address are set; SendMail itself does not
        /// check it.
        /// </summary>
        public bool IsEMailEnabled
        {
            get { return !string.IsNullOrEmpty(SMTPServer) && !string.IsNullOrEmpty(EMailAddress); }
        }

        public EMailHelper(string smtpserver, int smtpport, bool smtpssl, string smtpemail, string smtpuser, string smtppwd)
        {
            SMTPServer = smtpserver;
            SMTPPort = smtpport;
            SMTPSSL = smtpssl;
            SMTPUser = smtpuser;
            SMTPPassword = smtppwd;
            EMailAddress = smtpemail;
        }

        public void Dispose()
        {
        }

        public void SendMail(string to, string cc, string subject, string message, bool isHTML = false)
        {
            GardeNo.Utilities.ArgumentChecker.CheckNotNull(to, "to");
            // A null cc becomes the shared empty array, so no CC address is added.
            SendMail(new[] { to }, cc == null ? empty : new[] { cc }, subject, message, isHTML);
        }
        private static readonly string[] empty = new string[0];

        /// <summary>
        /// Null to or cc arrays are skipped, and each address goes through MailAddress, which
        /// throws on a malformed entry before anything is sent.
        /// </summary>
        public void SendMail(string[] to, string[] cc, string subject, string message, bool isHtml = false)
        {
            MailMessage objEmail = new MailMessage();
            if(to != null)
            {
                foreach(var i in to)
                {
                    objEmail.To.Add(new MailAddress(i));
                }
            }
            if (cc != null)
            {
                foreach (var i in cc)
                {
                    objEmail.CC.Add(new MailAddress(i));
                }
            }
            objEmail.Subject = subject;
            objEmail.IsBodyHtml = isHtml;
            // HTML bodies turn each line feed into a break tag, so 'a\nb' becomes 'a<br />b';
            // message must not be null on this path.
            objEmail.Body = isHtml ? message.Replace("\n", "<br />") : message;
            objEmail.From = new MailAddress(EMailAddress);
            using (objEmail)
            using (var smtpClient = new SmtpClient(SMTPServer, SMTPPort))
            {
                if (!string.IsNullOrEmpty(SMTPUser))
                {
                    NetworkCredential cred = new NetworkCredential(SMTPUser, SMTPPassword);
                    smtpClient.UseDefaultCredentials = false;
                    smtpClient.Credentials = cred;
                }
                smtpClient.EnableSsl = SMTPSSL;
                smtpClient.Send(objEmail);
            }
        }
    }
}
