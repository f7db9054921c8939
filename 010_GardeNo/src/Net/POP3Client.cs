/*
 * Speaks a minimal POP3 dialogue over the inherited TCP connection. Connect opens port 110 and
 * logs in with USER and PASS; List, Retrieve and Delete then work on the mailbox, and Disconnect
 * sends QUIT. SendCommand sends every command as ASCII, and GetResponse reads every reply one line
 * at a time. Each reply must start with +OK, or a Pop3Exception carrying the reply is thrown.
 * Multi-line replies end at a line that holds a single dot.
 */
using System.Collections.Generic;
using System.Net.Sockets;
using System.Text;

namespace GardeNo.Net
{
    public class Pop3Client : TcpClient
    {
        public Pop3Client() { }

        public void Connect(string server, string username, string password)
        {
            base.Connect(server, 110);
            string response = GetResponse();
            // GetResponse returns an empty reply if the connection closes before any byte arrives,
            // and Substring then throws ArgumentOutOfRangeException instead of Pop3Exception.
            if (response.Substring(0, 3) != "+OK")
            {
                throw new Pop3Exception(response);
            }

            string cmd = "USER " + StripLineBreaks(username) + "\r\n";
            SendCommand(cmd);
            response = GetResponse();
            if (response.Substring(0, 3) != "+OK")
            {
                throw new Pop3Exception(response);
            }

            cmd = "PASS " + StripLineBreaks(password) + "\r\n";
            SendCommand(cmd);
            response = GetResponse();
            if (response.Substring(0, 3) != "+OK")
            {
                throw new Pop3Exception(response);
            }
        }

        private static string StripLineBreaks(string value)
        {
            // Removing CR and LF keeps a value on one command line, so 'bob\r\nDELE 1' is sent as
            // 'bobDELE 1'; null stays null.
            return value?.Replace("\r", string.Empty).Replace("\n", string.Empty);
        }

        public void Disconnect()
        {
            SendCommand("QUIT\r\n");
            string response = GetResponse();
            if (response.Substring(0, 3) != "+OK")
            {
                throw new Pop3Exception(response);
            }
        }

        public IList<Pop3Message> List()
        {
            List<Pop3Message> emails = new List<Pop3Message>();

            SendCommand("LIST\r\n");
            string response = GetResponse();
            if (response.Substring(0, 3) != "+OK")
            {
                throw new Pop3Exception(response);
            }

            while (true)
            {
                response = GetResponse();
                if (response == ".\r\n" || response == ".\n")
                {
                    break;
                }

                Pop3Message pop3message = new Pop3Message();
                string[] tokens = response.Split(new char[] { ' ' });
                // A line such as '1 1200\r\n' gives Number 1 and Bytes 1200, because int.Parse
                // accepts the trailing line break as white space.
                pop3message.Number = int.Parse(tokens[0]);
                pop3message.Bytes = int.Parse(tokens[1]);
                pop3message.Retrieved = false;
                emails.Add(pop3message);
            }
            return emails;
        }

        /// <summary>
        /// Works on a fresh copy and leaves the argument unchanged; each body line is appended with
        /// its own line ending, starting from a null Message.
        /// </summary>
        public Pop3Message Retrieve(Pop3Message pop3message)
        {
            GardeNo.Utilities.ArgumentChecker.CheckNotNull(pop3message, "pop3message");
            Pop3Message message = new Pop3Message();
            message.Bytes = pop3message.Bytes;
            message.Number = pop3message.Number;

            SendCommand("RETR " + pop3message.Number + "\r\n");
            string response = GetResponse();
            if (response.Substring(0, 3) != "+OK")
            {
                throw new Pop3Exception(response);
            }

            message.Retrieved = true;
            while (true)
            {
                response = GetResponse();
                if (response == ".\r\n" || response == ".\n")
                {
                    break;
                }
                message.Message += response;
            }
            return message;
        }

        /// <summary>
        /// The server removes marked messages only when the session ends with QUIT.
        /// </summary>
        public void Delete(Pop3Message pop3message)
        {
            SendCommand("DELE " + pop3message.Number + "\r\n");
            string response = GetResponse();
            if (response.Substring(0, 3) != "+OK")
            {
                throw new Pop3Exception(response);
            }
        }

        private void SendCommand(string cmd)
        {
            // Characters outside ASCII are sent as question marks.
            ASCIIEncoding enc = new ASCIIEncoding();
            byte[] buff = new byte[1024];
            buff = enc.GetBytes(cmd);
            GetStream().Write(buff, 0, buff.Length);
        }

        /// <summary>
        /// Reads one byte at a time so nothing past the line feed is taken from the stream, which
        /// leaves the next line for the next call. The buffer doubles when full, from 1024 to 2048
        /// bytes, and a closed stream ends the line early.
        /// </summary>
        private string GetResponse()
        {
            ASCIIEncoding enc = new ASCIIEncoding();
            byte[] buff = new byte[1024];
            NetworkStream ns = GetStream();
            int bytes = 0;
            do
            {
                var readBuffer = new byte[2];
                int bytesData = ns.Read(readBuffer, 0, 1);
                if (bytesData != 1) break;
                if (bytes == buff.Length) System.Array.Resize(ref buff, buff.Length * 2);
                buff[bytes] = readBuffer[0];
                bytes++;
            } while (((char)buff[bytes - 1]) != '\n');
            return enc.GetString(buff, 0, bytes);
        }
    }

    public class Pop3Exception : System.ApplicationException
    {
        public Pop3Exception(string str) : base(str)
        {
        }
    }
}
