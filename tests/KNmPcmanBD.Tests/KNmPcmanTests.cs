/*
 * Tests drive KNmPcman over net.tcp against an in-process AppServer whose Session supplies the
 * answers. xUnit builds a new instance for each test, so ServerTest's constructor gives every test
 * a fresh server on a free port and a client that is already logged in. CallTests check that each
 * operation's arguments reach Session and that its answers come back. RuleTests check how
 * arguments are reshaped and how refusals and faults become COMException messages.
 * LostConnectionTests use Restart to check reconnecting, logging in again and the messages for
 * lost or timed-out calls.
 */
using System;
using System.Reflection;
using System.Runtime.InteropServices;
using System.ServiceModel;
using System.Threading;
using System.Threading.Tasks;
using KNmPcmanBD;
using StandInAppServer;
using Xunit;

namespace KNmPcmanBD.Tests
{
    /// <summary>Each test drives KNmPcman against its own stand-in server, logged in as "ana".</summary>
    public abstract class ServerTest : IDisposable
    {
        /// <summary>
        /// Port 0 lets the listener pick any free port; Start then stores the port it actually got,
        /// which the constructor passes to Set_Appserver as text.
        /// </summary>
        protected readonly AppServer server = new AppServer(0);
        protected readonly KNmPcman client = new KNmPcman();
        /// <summary>
        /// Passed by ref to every provider call in a test; Session never assigns it.
        /// </summary>
        protected object ownerData;

        protected ServerTest()
        {
            server.Start();
            client.Set_Appserver("localhost", server.Port.ToString());
            // Login must succeed here, because Dispatch faults any other operation of a session
            // until ProgramLogin has set LoggedIn.
            Assert.Equal(0, client.ProgramLogin(new object[] { "ana", "secreta" }, out _, out _));
        }

        /// <summary>
        /// Stop closes every connection, and Start listens again on the same port because Port
        /// already holds it. Providers and their rows survive, but the next connection gets a new
        /// Session that is not logged in.
        /// </summary>
        protected void Restart()
        {
            server.Stop();
            server.Start();
        }

        public void Dispose()
        {
            server.Stop();
        }
    }

    public class CallTests : ServerTest
    {
        [Fact]
        public void ProgramLogin_LogsIn()
        {
            // A second login on the same session also succeeds; Session echoes the user as the
            // only item of pDataOUT.
            Assert.Equal(0, client.ProgramLogin(new object[] { "luis", "clave" }, out object data, out string error));
            Assert.Equal(new object[] { "luis" }, data);
            Assert.Equal("", error);
        }

        [Fact]
        public void AS_ApplyUpdates_AppendsRows_And_AS_GetRecords_ReturnsThem()
        {
            // Session returns null with ErrorCount 0, and the test expects the client to turn that
            // null into DBNull.Value.
            Assert.Equal(DBNull.Value, client.AS_ApplyUpdates("Clientes", new object[] { "a", "b", "c" }, 0, out int errors, ref ownerData));
            Assert.Equal(0, errors);
            object parameters = new object[] { 1 };
            // With Count 2 and three stored rows, Session takes the first two, so RecsOut is 2.
            Assert.Equal(new object[] { "a", "b" }, client.AS_GetRecords("Clientes", 2, out int count, 0, "", ref parameters, ref ownerData));
            Assert.Equal(2, count);
        }

        [Fact]
        public void AS_GetProviderNames_ListsProviders()
        {
            client.AS_ApplyUpdates("Clientes", new object[] { "a" }, 0, out _, ref ownerData);
            client.AS_ApplyUpdates("Pagos", new object[] { "b" }, 0, out _, ref ownerData);
            // Expects both names in the order they were first used, joined with commas.
            Assert.Equal("Clientes,Pagos", client.AS_GetProviderNames());
        }

        [Fact]
        public void AS_Execute_And_AS_GetParams_KeepTheParams()
        {
            object parameters = new object[] { 7, "x" };
            client.AS_Execute("Clientes", "select", ref parameters, ref ownerData);
            Assert.Equal(new object[] { 7, "x" }, client.AS_GetParams("Clientes", ref ownerData));
        }

        [Fact]
        public void AS_DataRequest_And_AS_RowRequest_ReachTheServer()
        {
            Assert.Equal(new object[] { 1, "d" }, client.AS_DataRequest("Clientes", new object[] { 1, "d" }));
            Assert.Equal(new object[] { "r" }, client.AS_RowRequest("Clientes", new object[] { "r" }, 0, ref ownerData));
        }

        [Fact]
        public void Generic_And_EjecutarSQL_ReturnTheServersData()
        {
            Assert.Equal(2, client.Generic(new object[] { "a", 1 }, out object generic));
            Assert.Equal(new object[] { "a", 1 }, generic);
            Assert.Equal(0, client.EjecutarSQL(new object[] { "select 1" }, out object rows, out string error));
            Assert.Equal(new object[] { "select 1" }, rows);
            Assert.Equal("", error);
        }

        [Fact]
        public void Comodines_ReachTheServer()
        {
            // The server's clock is only checked to be within a minute of the test machine's
            // clock.
            Assert.InRange(client.BuscarFechaServidor(), DateTime.Now.AddMinutes(-1), DateTime.Now.AddMinutes(1));
            client.ActualizarSalidas("NM001");
            client.BuscarPathProgramaArreglo(new object[] { "NM001", "NM002" }, "", "A", "ana", out object paths);
            Assert.Equal(new object[] { "programas/NM001.exe", "programas/NM002.exe" }, paths);
            // GenerarRMT returns the number of items it was sent: three items give 3.
            Assert.Equal(3, client.GenerarRMT(new object[] { 1, 2, 3 }));
            client.AsignaEmpresa(new object[] { "01" });
        }

        [Fact]
        public void Dispose_ClosesTheChannel_OrAbortsItWhenFaulted()
        {
            client.Dispose();
            // After Dispose, a call is expected to fail with a message that begins with the
            // ObjectDisposedException type name.
            Assert.StartsWith("System.ObjectDisposedException", Assert.Throws<COMException>(() => client.Generic(new object[] { 1 }, out _)).Message);

            var faulted = new KNmPcman();
            faulted.Set_Appserver("localhost", server.Port.ToString());
            faulted.ProgramLogin(new object[] { "ana", "secreta" }, out _, out _);
            Restart();
            // The first call on the lost connection fails with the channel still open, the second faults it.
            Assert.Throws<COMException>(() => faulted.BuscarFechaServidor());
            Assert.Throws<COMException>(() => faulted.BuscarFechaServidor());
            // Disposing a client whose channel has faulted is expected not to throw.
            faulted.Dispose();
        }
    }

    public class RuleTests : ServerTest
    {
        [Fact]
        public void AS_GetRecords_WrapsScalarAndDBNullParams_AndResetsThem()
        {
            object parameters = 5;
            client.AS_GetRecords("Clientes", -1, out _, 0, null, ref parameters, ref ownerData);
            // The scalar 5 is expected to reach the server wrapped as {5}, and the caller's
            // variable to come back as an empty string.
            Assert.Equal("", parameters);
            Assert.Equal(new object[] { 5 }, client.AS_GetParams("Clientes", ref ownerData));
            parameters = DBNull.Value;
            client.AS_GetRecords("Clientes", -1, out _, 0, null, ref parameters, ref ownerData);
            // DBNull params are expected to be sent as {""}.
            Assert.Equal(new object[] { "" }, client.AS_GetParams("Clientes", ref ownerData));
        }

        [Fact]
        public void DBNullData_IsSentAsOneEmptyString()
        {
            Assert.Equal(new object[] { "" }, client.AS_DataRequest("Clientes", DBNull.Value));
            // DBNull data is expected to travel as {""}: Generic then returns its length, 1.
            Assert.Equal(1, client.Generic(DBNull.Value, out object data));
            Assert.Equal(new object[] { "" }, data);
        }

        [Fact]
        public void ProgramLogin_Refused_ReturnsOneAndTheServersText()
        {
            // An empty password makes Session refuse the login with 1 and its text, which the test
            // expects unchanged.
            Assert.Equal(1, client.ProgramLogin(new object[] { "ana", "" }, out _, out string error));
            Assert.Equal("Usuario y clave son obligatorios", error);
        }

        [Fact]
        public void ACallBeforeLogin_BecomesACOMExceptionWithTheFaultText()
        {
            var other = new KNmPcman();
            other.Set_Appserver("localhost", server.Port.ToString());
            // The new client has a session of its own that never logged in, so Dispatch faults the
            // call and the fault reason becomes the message.
            Assert.Equal("Sesion no iniciada: ejecute ProgramLogin", Assert.Throws<COMException>(() => other.GenerarRMT(new object[] { 1 })).Message);
        }

        [Fact]
        public void ACastFailure_IsReportedWithItsTypeName()
        {
            // AsignaEmpresa gets a string, not an object[]; the message is expected to start with
            // the cast exception's type name and two spaces.
            Assert.StartsWith("System.InvalidCastException  ", Assert.Throws<COMException>(() => client.AsignaEmpresa("01")).Message);
        }
    }

    public class LostConnectionTests : ServerTest
    {
        const string Inactividad = "El tiempo de inactividad ha sido superado, por favor ingrese nuevamente";

        [Fact]
        public void AS_GetRecords_And_EjecutarSQL_ReconnectAndLogInAgain()
        {
            client.AS_ApplyUpdates("Clientes", new object[] { "a" }, 0, out _, ref ownerData);
            Restart();
            object parameters = DBNull.Value;
            // After Restart, the client is expected to reconnect and log in again, and the rows
            // kept on the server still give {"a"}.
            Assert.Equal(new object[] { "a" }, client.AS_GetRecords("Clientes", -1, out _, 0, null, ref parameters, ref ownerData));
            Restart();
            Assert.Equal(0, client.EjecutarSQL(new object[] { "select 1" }, out object rows, out _));
            Assert.Equal(new object[] { "select 1" }, rows);
        }

        [Fact]
        public void AS_ApplyUpdates_TimedOut_IsNotSentAgain()
        {
            // Reads the private field com by reflection so its OperationTimeout can be cut to one
            // second.
            var channel = (IContextChannel)typeof(KNmPcman).GetField("com", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(client);
            channel.OperationTimeout = TimeSpan.FromSeconds(1);
            var held = new ManualResetEventSlim();
            // The server takes the update only after the client has timed out.
            var busy = Task.Run(() => { lock (server.Providers) { held.Set(); Thread.Sleep(2000); } });
            // Once held is set, the lock is taken, so Session.Find blocks on server.Providers for
            // two seconds, longer than the one-second timeout.
            held.Wait();
            // The message is the TimeoutException type name followed directly by the inactivity
            // text, with no space between.
            Assert.Equal("System.TimeoutException" + Inactividad, Assert.Throws<COMException>(() => client.AS_ApplyUpdates("Clientes", new object[] { "a" }, 0, out _, ref ownerData)).Message);
            busy.Wait();
        }

        [Fact]
        public void AReconnectWithARefusedLogin_ReportsTheServersText()
        {
            // The refused login is expected to be what the reconnect after Restart repeats, so its
            // refusal text becomes the message.
            client.ProgramLogin(new object[] { "ana", "" }, out _, out _);
            Restart();
            Assert.Equal("Usuario y clave son obligatorios", Assert.Throws<COMException>(() => client.AS_GetProviderNames()).Message);
        }

        [Fact]
        public void AComodin_ReportsTheTypeNameAndTheInactivityMessage()
        {
            Restart();
            string message = Assert.Throws<COMException>(() => client.GenerarRMT(new object[] { 1 })).Message;
            // Any exception type under System.ServiceModel is accepted here, followed by two
            // spaces and the inactivity text.
            Assert.Matches("^System\\.ServiceModel\\.\\w+Exception  " + Inactividad + "$", message);
        }

        [Fact]
        public void AS_Execute_ReportsTheCommunicationMessage()
        {
            Restart();
            object parameters = null;
            string message = Assert.Throws<COMException>(() => client.AS_Execute("Clientes", "", ref parameters, ref ownerData)).Message;
            Assert.DoesNotContain(Inactividad, message);
            Assert.DoesNotContain("System.", message);
        }

        [Fact]
        public void ProgramLogin_WithNoServer_ReturnsZeroWithTheErrorText()
        {
            // With nothing listening, login is expected to return 0, not throw, with 0 as data and
            // a non-empty error.
            server.Stop();
            Assert.Equal(0, client.ProgramLogin(new object[] { "ana", "secreta" }, out object data, out string error));
            Assert.Equal(0, data);
            Assert.NotEmpty(error);
        }
    }
}
