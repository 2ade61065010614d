using System;
using System.Net;
using System.Net.Sockets;
using System.ServiceModel;
using System.Threading;
using KNmRpslcBD;
using Xunit;

namespace KNmRpslcBD.Tests
{
    // Each test hosts the stand-in application server on a localhost port and uses KNmRpslc as a caller does.
    public class KNmRpslcTests : IDisposable
    {
        static readonly string port = FreePort();
        ServiceHost host = KNmRpslcWCF.KNmRpslcWCF.Open(int.Parse(port));

        static string FreePort()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int found = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return found.ToString();
        }

        public void Dispose()
        {
            host.Abort();
        }

        static KNmRpslc Connect(string user, out int code, out object dataOut, out string error)
        {
            KNmRpslc server = new KNmRpslc();
            server.Set_Appserver("localhost", port);
            code = server.ProgramLogin(new object[] { user }, out dataOut, out error);
            return server;
        }

        [Fact]
        public void ProgramLogin_ReturnsTheServersCodeDataAndError()
        {
            int code;
            object dataOut;
            string error;
            Connect("ana", out code, out dataOut, out error).Dispose();
            Assert.Equal(0, code);
            Assert.Equal(new object[] { "ana" }, (object[])dataOut);

            Connect("", out code, out dataOut, out error).Dispose();
            Assert.Equal(1, code);
            Assert.Equal("Usuario requerido", error);

            KNmRpslc gone = new KNmRpslc();
            gone.Set_Appserver("localhost", port);
            Thread.Sleep(500); // Mono's listener takes the connection in, then the server goes away
            host.Abort();
            Assert.Equal(0, gone.ProgramLogin(new object[] { "ana" }, out dataOut, out error));
            Assert.NotEmpty(error);
        }
    }
}
