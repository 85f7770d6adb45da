using System.Net;
using System.Net.Sockets;
using QyLedHelper;
using Xunit;

namespace QyLedHelper.Tests
{
    /// <summary>
    /// 通过QyLed调用的各项功能
    /// </summary>
    public class QyLedTests
    {
        static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        [Fact]
        public void OpenServer_Repeat_Fail_CloseServer_Unopen()
        {
            var port = FreePort();
            var qyLed = new QyLed();
            Assert.Equal(CODE.TCPSERVER_SUCCESS, qyLed.OpenServer(port));
            Assert.Equal(CODE.TCPSERVER_REPEAT, qyLed.OpenServer(port));
            Assert.Equal(CODE.TCPSERVER_FAIL, new QyLed().OpenServer(port));
            Assert.Equal(CODE.TCPSERVER_SUCCESS, qyLed.CloseServer());
            Assert.Equal(CODE.TCPSERVER_UNOPEN, qyLed.CloseServer());
            Assert.Equal(CODE.TCPSERVER_SUCCESS, qyLed.OpenServer(port));
            qyLed.CloseServer();
        }
    }
}
