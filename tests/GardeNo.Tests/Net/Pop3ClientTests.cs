using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using GardeNo.Net;
using Xunit;

namespace GardeNo.Tests.Net
{
    /// <summary>The POP3 client against a small local server that answers one retrieval.</summary>
    public class Pop3ClientTests
    {
        [Fact]
        public void RetrieveEndsAtTheTerminatingDotLine()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            try
            {
                // Threads of their own, so a busy thread pool in the parallel test run cannot delay them.
                var server = new Thread(() =>
                {
                    using (TcpClient connection = listener.AcceptTcpClient())
                    {
                        NetworkStream stream = connection.GetStream();
                        new StreamReader(stream, Encoding.ASCII).ReadLine();
                        byte[] reply = Encoding.ASCII.GetBytes("+OK\r\nSubject: test\r\n\r\nbody\r\n.\r\n");
                        stream.Write(reply, 0, reply.Length);
                        // The connection stays open, as a server waiting for the next command does.
                        stream.ReadByte();
                    }
                }) { IsBackground = true };
                server.Start();
                using (var client = new Pop3Client())
                {
                    client.Connect(IPAddress.Loopback, ((IPEndPoint)listener.LocalEndpoint).Port);
                    Pop3Message message = null;
                    var retrieve = new Thread(() => message = client.Retrieve(new Pop3Message { Number = 1 })) { IsBackground = true };
                    retrieve.Start();

                    bool finished = retrieve.Join(5000);
                    client.Close();

                    Assert.True(finished, "Retrieve did not return after the terminating dot line.");
                    Assert.Equal("Subject: test\r\n\r\nbody\r\n", message.Message);
                    server.Join(5000);
                }
            }
            finally
            {
                listener.Stop();
            }
        }
    }
}
