/*
 * Checks that the TCP host factory and the TCP client channel factory work out the same port for a
 * service contract, and that different contracts get different ports. Both factories start from
 * the same base port, so any difference comes only from the contract type.
 */
using System;
using System.ServiceModel;
using GardeNo.Net;
using GardeNo.Net.Services;
using Xunit;

namespace GardeNo.Tests.Net
{
    public class PortTests
    {
        [ServiceContract] public interface IFirstContract { [OperationContract] void Ping(); }
        [ServiceContract] public interface ISecondContract { [OperationContract] void Ping(); }

        /// <summary>
        /// Each call builds a new factory, so a port that matches from one call to the next shows
        /// it comes from the contract type and not from factory state.
        /// </summary>
        private static int HostPort(Type contract) => new TcpServiceHostFactory(47686).GetServiceUri(contract).Port;
        private static int ClientPort(Type contract) => new TcpClientChannelFactory(47686).GetEndpointAddress(contract).Uri.Port;

        [Theory]
        [InlineData(typeof(IFirstContract))]
        [InlineData(typeof(ISecondContract))]
        [InlineData(typeof(ICallbackSessionService))]
        public void HostAndClientUseTheSamePort(Type contract) => Assert.Equal(HostPort(contract), ClientPort(contract));

        [Fact]
        public void EachContractGetsItsOwnPort()
        {
            var contracts = new[] { typeof(IFirstContract), typeof(ISecondContract), typeof(ICallbackSessionService), typeof(IDistributedObjectsServerService) };
            var ports = Array.ConvertAll(contracts, HostPort);
            // If two contracts shared a port, the set would drop the duplicate and come out
            // shorter than the array.
            Assert.Equal(ports.Length, new System.Collections.Generic.HashSet<int>(ports).Count);
        }
    }
}
