using Xunit;
using ZendaNor.Client;
using ZendaNor.GatewayStub;

namespace ZendaNor.Tests
{
    // UpnpMapper against the home router's stand-in. The SSDP search is multicast: run the tests in
    // a network namespace with only loopback and multicast routed to it, as .ci/run does.
    public class UpnpMapperTests
    {
        [Fact]
        public void ListenPortIsMappedThroughTheGateway()
        {
            var gateway = new GatewayServer(DirectoryClientTests.FreePort());
            gateway.Start();
            try
            {
                Assert.True(UpnpMapper.MapPort(9500));
                Assert.Equal("127.0.0.1:9500", gateway.MappingOf("TCP", 9500));
            }
            finally { gateway.Stop(); }
        }
    }
}
