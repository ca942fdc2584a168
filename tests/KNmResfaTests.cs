/*
 * Exercises KNmResfa end to end against a Servidor opened by the test class's constructor and
 * aborted in Dispose, so each xUnit test, which gets a fresh instance, has its own server. Cliente
 * logs a client in, and Sql runs a statement that must succeed. The tests cover login, plain SQL,
 * the Generic and program calls, the data-provider calls, losing a session to the idle timer, and
 * how errors reach the caller.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.InteropServices;
using System.ServiceModel;
using System.Threading;
using AppServer;
using KNmResfaBD;
using Xunit;

/// <summary>
/// Each test starts the stand-in server in this process on a free loopback port and drives a
/// KNmResfa as the desktop client does. The stand-in's database lives as long as the process, so
/// each test uses tables of its own.
/// </summary>
public class KNmResfaTests : IDisposable
{
    /// <summary>
    /// The server this instance opened. DroppedSession_RetriesAfterReloginOrReportsInactivity
    /// builds a second instance with its own server and short idle limit.
    /// </summary>
    private readonly Servidor host;
    private readonly string port;
    private object ownerData;

    /// <summary>
    /// Ordinary tests get a 600 second idle limit, long enough that no session is dropped while
    /// they run.
    /// </summary>
    public KNmResfaTests() : this(600) { }

    // Server, clients and test runner share this process's thread pool, and the stand-in's idle
    // timers need a free thread on time, or a session outlives its idle limit.
    static KNmResfaTests()
    {
        ThreadPool.SetMinThreads(100, 100);
    }

    private KNmResfaTests(int idleSeconds)
    {
        // Binding port 0 lets the operating system pick a free loopback port. The listener is
        // stopped at once so the server can bind that same port.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        port = ((IPEndPoint)listener.LocalEndpoint).Port.ToString();
        listener.Stop();
        host = new Servidor(int.Parse(port), "usuario", "clave", idleSeconds);
        host.Open();
    }

    public void Dispose()
    {
        host.Abort();
    }

    /// <summary>
    /// The login result is not checked, so a wrong password gives a client whose login was refused,
    /// as the dropped-session test needs.
    /// </summary>
    private KNmResfa Cliente(string password = "clave")
    {
        var k = new KNmResfa();
        k.Set_Appserver("localhost", port);
        object data;
        string error;
        k.ProgramLogin(new object[] { "usuario", password }, out data, out error);
        return k;
    }

    /// <summary>
    /// Fails the test unless EjecutarSQL returns 0, and hands back the rows as an array of object[]
    /// rows.
    /// </summary>
    private static object[] Sql(KNmResfa k, params object[] sqlAndValues)
    {
        object rows;
        string error;
        Assert.Equal(0, k.EjecutarSQL(sqlAndValues, out rows, out error));
        return (object[])rows;
    }

    [Fact]
    public void ProgramLogin_ReturnsLoginDataOrTheServersRefusal()
    {
        var k = new KNmResfa();
        k.Set_Appserver("localhost", port);
        object data;
        string error;
        // A wrong password gives 1 and the server's refusal text, and the same client can still
        // log in afterwards.
        Assert.Equal(1, k.ProgramLogin(new object[] { "usuario", "mala" }, out data, out error));
        Assert.Equal("Usuario o clave no validos", error);
        Assert.Equal(0, k.ProgramLogin(new object[] { "usuario", "clave" }, out data, out error));
        Assert.Equal(new object[] { "usuario" }, data);
    }

    [Fact]
    public void BuscarFechaServidor_ReturnsTheServersClock()
    {
        var before = DateTime.Now;
        // Server and test share this machine's clock, so the server's time must fall between the
        // two local readings, with one second of slack on each side.
        Assert.InRange(Cliente().BuscarFechaServidor(), before.AddSeconds(-1), DateTime.Now.AddSeconds(1));
    }

    [Fact]
    public void EjecutarSQL_RunsStatementsWithValuesAndReportsErrors()
    {
        var k = Cliente();
        Sql(k, "create table sql1(a, b)");
        Sql(k, "insert into sql1 values (@p1, @p2)", 7, "siete");
        // SQLite returns integers as 64-bit values, so 7 comes back as 7L.
        Assert.Equal(new object[] { new object[] { 7L, "siete" } }, Sql(k, "select * from sql1 where a = @p1", 7));
        object rows;
        string error;
        // A statement SQLite cannot parse gives 1 and SQLite's message rather than an exception.
        Assert.Equal(1, k.EjecutarSQL(new object[] { "selec 1" }, out rows, out error));
        Assert.Contains("syntax error", error);
    }

    [Fact]
    public void Generic_CarriesTheSessionsCompanyAndSendsDBNullAsEmptyText()
    {
        var k = Cliente();
        k.AsignaEmpresa(new object[] { "E1" });
        object output;
        // The answer puts the session's user and company ahead of the input, and the return value
        // is the input's length.
        Assert.Equal(2, k.Generic(new object[] { 5, "x" }, out output));
        Assert.Equal(new object[] { "usuario", "E1", 5, "x" }, output);
        // DBNull.Value arrives at the server as a single empty string, so the count is 1.
        Assert.Equal(1, k.Generic(DBNull.Value, out output));
        Assert.Equal(new object[] { "usuario", "E1", "" }, output);
    }

    [Fact]
    public void ProgramPathsExitsAndRmt()
    {
        var k = Cliente();
        Sql(k, "insert into programas values (@p1, @p2)", "P1", "/bin/p1");
        object paths;
        // P9 has no row in programas, so its path comes back empty.
        k.BuscarPathProgramaArreglo(new object[] { "P1", "P9" }, "", "", "", out paths);
        Assert.Equal(new object[] { "/bin/p1", "" }, paths);

        k.ActualizarSalidas("P1");
        Assert.Equal(new object[] { new object[] { "usuario" } }, Sql(k, "select usuario from salidas where programa = @p1", "P1"));

        // Each call inserts one rmt row, with the values joined by ';', and returns its rowid, so
        // consecutive calls give consecutive ids.
        int id = k.GenerarRMT(new object[] { "a", "b" });
        Assert.Equal(id + 1, k.GenerarRMT(new object[] { "c" }));
        Assert.Equal(new object[] { new object[] { "a;b" } }, Sql(k, "select datos from rmt where id = @p1", id));
    }

    [Fact]
    public void DataProvider_ReadsTablesRowsAndColumns()
    {
        var k = Cliente();
        Sql(k, "create table dp1(id, nombre)");
        Sql(k, "insert into dp1 values (1, 'uno'), (2, 'dos'), (3, 'tres')");
        Assert.Contains("dp1", (object[])k.AS_GetProviderNames());
        // Column names come from the table's definition, in order.
        Assert.Equal(new object[] { "id", "nombre" }, k.AS_GetParams("dp1", ref ownerData));

        int count;
        object param = DBNull.Value;
        // A count of -1 with a null command text returns every row of dp1, and the DBNull
        // parameter comes back as an empty string.
        Assert.Equal(3, ((object[])k.AS_GetRecords("dp1", -1, out count, 0, null, ref param, ref ownerData)).Length);
        Assert.Equal(3, count);
        Assert.Equal("", param);
        param = new object[] { 1 };
        // Rows with id above 1 are dos and tres, and a count of 1 keeps only dos.
        var rows = (object[])k.AS_GetRecords("dp1", 1, out count, 0, "select nombre from dp1 where id > @p1", ref param, ref ownerData);
        Assert.Equal(new object[] { new object[] { "dos" } }, rows);
        Assert.Equal(1, count);

        // The row whose first column, id, equals 2.
        Assert.Equal(new object[] { 2L, "dos" }, k.AS_RowRequest("dp1", 2, 0, ref ownerData));
        // DBNull data comes back as one empty string, while an array comes back as sent.
        Assert.Equal(new object[] { "" }, k.AS_DataRequest("dp1", DBNull.Value));
        Assert.Equal(new object[] { 4, "x" }, k.AS_DataRequest("dp1", new object[] { 4, "x" }));
    }

    [Fact]
    public void DataProvider_AppliesUpdatesAndExecutes()
    {
        var k = Cliente();
        Sql(k, "create table dp2(id primary key, nombre)");
        int errors;
        // With no failed rows the answer is DBNull.Value.
        Assert.Equal(DBNull.Value, k.AS_ApplyUpdates("dp2", new object[] { new object[] { 1, "uno" } }, -1, out errors, ref ownerData));
        Assert.Equal(0, errors);
        // The first row repeats id 1 and breaks the primary key, while the second is still
        // inserted. The error count and the message list cover only the failed row.
        var failed = k.AS_ApplyUpdates("dp2", new object[] { new object[] { 1, "otra" }, new object[] { 2, "dos" } }, -1, out errors, ref ownerData);
        Assert.Equal(1, errors);
        Assert.Contains("UNIQUE", (string)((object[])failed)[0]);

        object param = new object[] { "UNO", 1 };
        k.AS_Execute("dp2", "update dp2 set nombre = @p1 where id = @p2", ref param, ref ownerData);
        Assert.Equal(new object[] { new object[] { 1L, "UNO" }, new object[] { 2L, "dos" } }, Sql(k, "select * from dp2 order by id"));

        // The server applies these updates and then runs a slow trigger, so the client times out.
        Sql(k, "create table dp3(n)");
        // The recursive query fills lento with the numbers 1 to 300.
        Sql(k, "create table lento as with recursive c(x) as (select 1 union all select x + 1 from c where x < 300) select x from c");
        // Each insert into dp3 then counts 300 × 300 × 300 = 27,000,000 combinations, which the
        // test relies on to outlast the 100 ms timeout set below.
        Sql(k, "create trigger dp3_lento after insert on dp3 begin select count(*) from lento a, lento b, lento c; end");
        // The client's channel is reached by reflection to cut its per-call timeout to 100 ms for
        // the rest of this client's calls.
        var channel = (IContextChannel)typeof(KNmResfa).GetField("com", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(k);
        channel.OperationTimeout = TimeSpan.FromMilliseconds(100);
        Assert.Contains("El tiempo de inactividad ha sido superado",
            Assert.Throws<COMException>(() => k.AS_ApplyUpdates("dp3", new object[] { new object[] { 1 } }, -1, out errors, ref ownerData)).Message);
        // A fresh client sees the row, so the insert went through although the caller got a
        // timeout.
        Assert.Equal(new object[] { new object[] { 1L } }, Sql(Cliente(), "select count(*) from dp3"));
    }

    [Fact]
    public void DroppedSession_RetriesAfterReloginOrReportsInactivity()
    {
        // This server has a one second idle limit, so each 2.5 second sleep outlasts every session
        // on it.
        using (var server = new KNmResfaTests(1))
        {
            var k = server.Cliente();
            var refused = server.Cliente("mala");
            var direct = server.Cliente();
            Sql(k, "create table ses1(a)");
            Sql(k, "insert into ses1 values (1)");
            object param = DBNull.Value, ownerData = null, output;
            string error;
            int count;

            // Past the idle limit the server has aborted all three channels, yet k's call still
            // returns the row.
            Thread.Sleep(2500);
            Assert.Equal(new object[] { new object[] { 1L } }, k.AS_GetRecords("ses1", -1, out count, 0, "", ref param, ref ownerData));
            // The client whose login was refused gets the refusal text, not the server's
            // not-logged-in fault.
            Assert.Equal("Usuario o clave no validos",
                Assert.Throws<COMException>(() => refused.AS_GetRecords("ses1", -1, out count, 0, "", ref param, ref ownerData)).Message);
            // A dropped connection makes ProgramLogin return 0 with the error text rather than throw.
            Assert.Equal(0, direct.ProgramLogin(new object[] { "usuario", "clave" }, out output, out error));
            Assert.Equal(0, output);
            Assert.NotEmpty(error);

            // The same client comes through a second dropped session as well.
            Thread.Sleep(2500);
            Assert.Equal(new object[] { new object[] { 1L } }, Sql(k, "select * from ses1"));

            // After a third idle period the test expects the call to fail with the inactivity
            // text.
            Thread.Sleep(2500);
            Assert.Contains("El tiempo de inactividad ha sido superado",
                Assert.Throws<COMException>(() => k.Generic(new object[0], out output)).Message);
        }
    }

    [Fact]
    public void Errors_ReachTheCallerAsCOMException()
    {
        var k = Cliente();
        object param = null;
        // The server's own SQLite error text reaches the caller inside the COMException.
        Assert.Contains("syntax error", Assert.Throws<COMException>(() => k.AS_Execute("x", "bad sql", ref param, ref ownerData)).Message);
        // A client never given a server address fails with a NullReferenceException, reported
        // inside a COMException.
        Assert.Contains("System.NullReferenceException", Assert.Throws<COMException>(() => new KNmResfa().BuscarFechaServidor()).Message);
        // Casts made outside the try surface as they are; one inside it becomes a COMException.
        object output;
        Assert.Throws<InvalidCastException>(() => k.Generic("x", out output));
        Assert.Contains("System.InvalidCastException", Assert.Throws<COMException>(() => k.BuscarPathProgramaArreglo("x", "", "", "", out output)).Message);
    }

    [Fact]
    public void Dispose_ClosesTheChannel()
    {
        var k = Cliente();
        k.Dispose();
        // After Dispose any call fails, here as a COMException.
        Assert.Throws<COMException>(() => k.BuscarFechaServidor());
    }
}
