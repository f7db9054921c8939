using System;
using System.ServiceModel;
using GardeNo.Net;
using Xunit;

namespace GardeNo.Tests.Net
{
    public class SingleServiceClientTests
    {
        // Its own port, apart from the other tests' ports.
        private const int PORT = 45421;

        [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single)]
        private class First : PortTests.IFirstContract { public void Ping() { } }

        [Fact]
        public void AChannelCreatedAgainKeepsTheTimeoutTheCallerSet()
        {
            using var server = new SingleServiceServer<PortTests.IFirstContract>(new TcpServiceHostFactory(PORT), new First());
            server.Start();
            using var client = new SingleServiceClient<PortTests.IFirstContract>(new TcpClientChannelFactory(PORT)) { OperationTimeout = TimeSpan.FromSeconds(42) };

            // Dropping the channel (its Faulted or Closed event does so) makes the next access create a new one.
            ((ICommunicationObject)client.Service).Abort();

            Assert.Equal(TimeSpan.FromSeconds(42), client.OperationTimeout);
        }
    }
}
