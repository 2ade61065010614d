using System;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.ServiceModel;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using KNmRpslcBD;
using Xunit;

namespace KNmRpslcBD.Tests
{
    // Each test hosts the stand-in application server on a localhost port and uses KNmRpslc as a caller does.
    public class KNmRpslcTests : IDisposable
    {
        /// <summary>
        /// Static, so it is picked once per run and every host, restarted ones included, listens on
        /// the same port.
        /// </summary>
        static readonly string port = FreePort();
        /// <summary>
        /// Opened anew for each test, since xUnit builds a new class instance per test and calls
        /// Dispose after it.
        /// </summary>
        ServiceHost host = KNmRpslcWCF.KNmRpslcWCF.Open(int.Parse(port));

        static string FreePort()
        {
            // Port 0 lets the OS pick a free loopback port; the listener is stopped at once so the
            // host can bind that port.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int found = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return found.ToString();
        }

        public void Dispose()
        {
            // Abort shuts the host at once without waiting for sessions the test left open.
            host.Abort();
        }

        void RestartHost()
        {
            // Aborting ends every session on the old host while the static records stay; sessions
            // on the new host start with no user, so calls fail the login check until a new
            // ProgramLogin.
            host.Abort();
            host = KNmRpslcWCF.KNmRpslcWCF.Open(int.Parse(port));
        }

        /// <summary>
        /// Returns the object whatever the login code, so tests can also work with a refused login.
        /// </summary>
        static KNmRpslc Connect(string user, out int code, out object dataOut, out string error)
        {
            KNmRpslc server = new KNmRpslc();
            server.Set_Appserver("localhost", port);
            code = server.ProgramLogin(new object[] { user }, out dataOut, out error);
            return server;
        }

        static KNmRpslc Connect(string user = "ana")
        {
            int code;
            object dataOut;
            string error;
            return Connect(user, out code, out dataOut, out error);
        }

        /// <summary>
        /// Sends the whole delta as one AS_ApplyUpdates call, ignoring the error count and owner
        /// data.
        /// </summary>
        static void Write(KNmRpslc server, string provider, string delta)
        {
            int errors;
            object owner = null;
            server.AS_ApplyUpdates(provider, delta, 0, out errors, ref owner);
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
            // With the host gone, the test expects code 0 and a non-empty error text rather than
            // an exception.
            Assert.Equal(0, gone.ProgramLogin(new object[] { "ana" }, out dataOut, out error));
            Assert.NotEmpty(error);
        }

        [Fact]
        public void ReadsThroughProviders()
        {
            KNmRpslc server = Connect();
            Write(server, "Lectura", "1;Ana\n2;Luis");
            int count;
            object parameters = "id", owner = null;
            // Count 1 takes only the first of the two lines written just before.
            Assert.Equal("1;Ana", server.AS_GetRecords("Lectura", 1, out count, 0, "", ref parameters, ref owner));
            Assert.Equal(1, count);
            Assert.Contains("Lectura", ((string)server.AS_GetProviderNames()).Split(','));
            Assert.Equal("2;Luis", server.AS_RowRequest("Lectura", "2;Luis", 0, ref owner));
            Assert.Equal("a,b", server.AS_DataRequest("Lectura", new object[] { "a", "b" }));
            server.Dispose();
        }

        [Fact]
        public void WritesThroughProviders()
        {
            KNmRpslc server = Connect();
            int errors, count;
            object owner = null, parameters = new object[] { "x" };
            Assert.Equal(DBNull.Value, server.AS_ApplyUpdates("Escritura", "1;Ana", 0, out errors, ref owner));
            Assert.Equal(0, errors);
            Assert.Equal("1;Ana", server.AS_GetRecords("Escritura", -1, out count, 0, "", ref parameters, ref owner));

            parameters = "fecha=2026";
            server.AS_Execute("Escritura", "update", ref parameters, ref owner);
            Assert.Equal("fecha=2026", server.AS_GetParams("Escritura", ref owner));
            server.Dispose();
        }

        [Fact]
        public void ComVariantsAreSentAsTheServerExpects()
        {
            KNmRpslc server = Connect();
            Write(server, "Variantes", "1;Ana");
            int count;
            object parameters = DBNull.Value, owner = null, dataOut;
            Assert.Equal("1;Ana", server.AS_GetRecords("Variantes", -1, out count, 0, null, ref parameters, ref owner));
            Assert.Equal("", server.AS_DataRequest("Variantes", DBNull.Value));
            Assert.Equal(1, server.Generic(DBNull.Value, out dataOut));
            Assert.Equal(new object[] { "" }, (object[])dataOut);
            server.Dispose();
        }

        [Fact]
        public void Generic_ReturnsTheServersReply()
        {
            KNmRpslc server = Connect();
            object dataOut;
            Assert.Equal(2, server.Generic(new object[] { "a", "b" }, out dataOut));
            Assert.Equal(new object[] { "a", "b" }, (object[])dataOut);
            server.Dispose();
        }

        [Fact]
        public void BuscarFechaServidor_ReturnsTheServersDate()
        {
            KNmRpslc server = Connect();
            Assert.InRange(server.BuscarFechaServidor(), DateTime.Now.AddMinutes(-1), DateTime.Now.AddMinutes(1));
            server.Dispose();
        }

        [Fact]
        public void FindsProgramPathsAndRecordsExits()
        {
            KNmRpslc server = Connect();
            object dataOut;
            server.BuscarPathProgramaArreglo(new object[] { "NMPROG" }, "", "U", "ana", out dataOut);
            Assert.Equal(new object[] { "NMPROG" }, (object[])dataOut);
            server.ActualizarSalidas("NMPROG");
            server.Dispose();
        }

        [Fact]
        public void GenerarRMT_ReturnsTheServersCode()
        {
            KNmRpslc server = Connect();
            Assert.Equal(2, server.GenerarRMT(new object[] { "2026", "12" }));
            server.Dispose();
        }

        [Fact]
        public void AsignaEmpresa_SetsTheSessionsCompany()
        {
            KNmRpslc server = Connect();
            object dataOut;
            string error;
            server.AsignaEmpresa(new object[] { "EMP01" });
            server.EjecutarSQL(new object[] { "select 1" }, out dataOut, out error);
            Assert.Equal("EMP01", ((object[])dataOut)[0]);
            server.Dispose();
        }

        [Fact]
        public void EjecutarSQL_ReturnsTheServersReply()
        {
            KNmRpslc server = Connect();
            object dataOut;
            string error;
            Assert.Equal(0, server.EjecutarSQL(new object[] { "select 1" }, out dataOut, out error));
            Assert.Equal("select 1", ((object[])dataOut)[1]);
            Assert.Equal("", error);
            server.Dispose();
        }

        [Fact]
        public void RetryingCall_LogsInAgainAfterTheSessionDrops()
        {
            KNmRpslc server = Connect();
            Write(server, "Sesion", "1;Ana");
            RestartHost();
            int count;
            object parameters = DBNull.Value, owner = null;
            Assert.Equal("1;Ana", server.AS_GetRecords("Sesion", -1, out count, 0, "", ref parameters, ref owner));
            server.Dispose();
        }

        [Fact]
        public void DroppedSession_WithoutRecoveryRaisesComException()
        {
            // refused tried an empty name and was turned down; plain logged in normally.
            KNmRpslc refused = Connect("");
            KNmRpslc plain = Connect();
            RestartHost();
            int count;
            object parameters = DBNull.Value, owner = null, dataOut;
            Assert.Equal("Usuario requerido", Assert.Throws<COMException>(() => refused.AS_GetRecords("Sesion", -1, out count, 0, "", ref parameters, ref owner)).Message);
            // Generic on the dropped session is expected to fail with COMException instead of
            // recovering.
            Assert.Throws<COMException>(() => plain.Generic(new object[] { "a" }, out dataOut));
        }

        [Fact]
        public void TimedOutUpdateOrStatement_IsNotSentAgain()
        {
            KNmRpslc server = Connect();
            // The private com field is reached by reflection to cut its OperationTimeout to 300
            // ms, well under the 2 s that the lock below is held.
            BindingFlags hidden = BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;
            ((IContextChannel)typeof(KNmRpslc).GetField("com", hidden).GetValue(server)).OperationTimeout = TimeSpan.FromMilliseconds(300);
            object records = typeof(KNmRpslcWCF.KNmRpslcWCF).GetField("records", hidden).GetValue(null);
            ManualResetEvent held = new ManualResetEvent(false);
            Task busy = Task.Run(() => { lock (records) { held.Set(); Thread.Sleep(2000); } }); // the server takes longer than the client waits
            held.WaitOne();
            object dataOut;
            string error;
            // The write waits on the held lock past the 300 ms timeout, which has to come back as
            // a COMException.
            Assert.Throws<COMException>(() => Write(server, "Demora", "1;Ana"));
            Assert.Throws<COMException>(() => server.EjecutarSQL(new object[] { "delete" }, out dataOut, out error));
            // Waiting lets the lock go before the next test, since the records dictionary is
            // shared by every host in the process.
            busy.Wait();
        }

        [Fact]
        public void ServerFault_RaisesComExceptionWithItsMessage()
        {
            KNmRpslc server = new KNmRpslc();
            server.Set_Appserver("localhost", port);
            Assert.Equal("Sesion no iniciada", Assert.Throws<COMException>(() => server.BuscarFechaServidor()).Message);
            server.Dispose();
        }

        [Fact]
        public void Dispose_ReleasesTheConnection()
        {
            KNmRpslc server = Connect();
            server.Dispose();
            // After Dispose the object can no longer reach the server, even with the host still
            // running.
            Assert.Throws<COMException>(() => server.BuscarFechaServidor());
        }
    }
}
