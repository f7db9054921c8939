/*
 * Sends mail over SMTP using the server, port, sender and login held in an options object. It also
 * keeps a boolean state telling whether mail is usable, which needs both a server and a sender
 * address. The constructor subscribes to the options' change events so that state stays current.
 * Dispose removes the handler from the options object. Each send builds its own message and client
 * and disposes both.
 */
using System;
using System.ComponentModel;
using System.Net;
using System.Net.Mail;
using GardeNo.HardlinkBackup.Engine.Options;
using GardeNo.States;
using GardeNo.Utilities;

namespace GardeNo.HardlinkBackup.Engine.Workers
{
    public class EMailHelper : IDisposable
    {
        private static readonly string[] EmptyStrings = new string[0];
        private readonly EMailOptionsTO emailOptions;
        private readonly MutableBooleanState isEMailEnabled = new MutableBooleanState(false);

        public EMailHelper(EMailOptionsTO opt)
        {
            ArgumentChecker.CheckNotNull(opt, nameof(opt));
            emailOptions = opt;
            emailOptions.PropertyChanged += OnEMailOptionsChanged;
            // The state is set once here because the change event only reports later edits.
            isEMailEnabled.SetValue(IsEMailEnabled);
        }

        public void Dispose()
        {
            emailOptions.PropertyChanged -= OnEMailOptionsChanged;
        }

        private void OnEMailOptionsChanged(object sender, PropertyChangedEventArgs e)
        {
            isEMailEnabled.SetValue(IsEMailEnabled);
        }

        public bool IsEMailEnabled => !string.IsNullOrEmpty(emailOptions.SMTPServer) && !string.IsNullOrEmpty(emailOptions.EMailAddress);

        public IBooleanState IsEMailEnabledBooleanState => isEMailEnabled;

        public void SendMail(string to, string cc, string subject, string message)
        {
            ArgumentChecker.CheckNotNull(to, nameof(to));

            // The recipient must be given. A null cc becomes an empty list instead of a null
            // entry.
            SendMail(new string[] { to }, cc is null ? EmptyStrings : new string[] { cc }, subject, message);
        }

        /// <summary>
        /// Null arrays are skipped. Each address goes through MailAddress, so a malformed one
        /// throws before anything is sent.
        /// </summary>
        public void SendMail(string[] to, string[] cc, string subject, string message)
        {
            using (MailMessage msg = new MailMessage())
            {
                if (to != null)
                {
                    foreach (string email in to)
                    {
                        msg.To.Add(new MailAddress(email));
                    }
                }
                if (cc != null)
                {
                    foreach (string email in cc)
                    {
                        msg.CC.Add(new MailAddress(email));
                    }
                }
                msg.Subject = subject;
                msg.Body = message;
                // The sender address from the options is used as From, which is one reason
                // IsEMailEnabled requires it.
                msg.From = new MailAddress(emailOptions.EMailAddress);

                using (SmtpClient client = new SmtpClient(emailOptions.SMTPServer, emailOptions.SMTPPort))
                {
                    // Explicit credentials are set only when a user name is configured; otherwise
                    // the client keeps its default credential settings.
                    if (!string.IsNullOrEmpty(emailOptions.SMTPUser))
                    {
                        NetworkCredential credential = new NetworkCredential(emailOptions.SMTPUser, emailOptions.SMTPPassword);
                        client.UseDefaultCredentials = false;
                        client.Credentials = credential;
                    }
                    client.EnableSsl = emailOptions.SMTPSSL;
                    // The send is synchronous, and any SMTP failure propagates to the caller.
                    client.Send(msg);
                }
            }
        }
    }
}
