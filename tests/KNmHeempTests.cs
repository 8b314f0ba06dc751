/*
 * Each test gets a new bridge and a server host on a free loopback port, and the constructor
 * points the bridge there before any login. Helpers wrap the bridge calls: Sql asserts success,
 * and Records and ApplyUpdates turn data packets into DataTables and DiffGrams. The server keeps
 * one static in-memory SQLite database for the whole process, so tables outlive host restarts and
 * other tests, and each test uses its own table or user. SlowInserts makes the bridge time out,
 * and RestartHost drops every server session, so tests can check what the client sees and what the
 * server still did.
 */
using System;
using System.Data;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.InteropServices;
using System.ServiceModel;
using AppServer;
using ComAppServerBridge;
using Xunit;

/// <summary>
/// Uses KNmHeemp as a COM client does, against the stand-in server opened on a free loopback port.
/// </summary>
public class KNmHeempTests : IDisposable
{
    private readonly int port;
    private ServiceHost host;
    private readonly KNmHeemp bridge = new KNmHeemp();
    /// <summary>
    /// Both properties return the same bridge, seen through its two interfaces.
    /// </summary>
    private IComAppServerClient Client { get { return bridge; } }
    private Midas.IAppServer Provider { get { return bridge; } }
    /// <summary>
    /// Passed by ref to every provider call; ProvidersAreRead asserts it is still "owner"
    /// afterwards.
    /// </summary>
    private object ownerData = "owner";

    public KNmHeempTests()
    {
        // Port 0 lets the system choose a free port; the listener is stopped again only to learn
        // that number for the host.
        TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        host = AppService.Open(port);
        Client.Set_Appserver("127.0.0.1", port.ToString());
    }

    public void Dispose()
    {
        bridge.Dispose();
        // Abort ends the host at once without waiting for open sessions.
        host.Abort();
    }

    private int Login(string user, out object dataOut, out string error)
    {
        return Client.ProgramLogin(new object[] { user }, out dataOut, out error);
    }

    private void Login(string user)
    {
        object dataOut;
        string error;
        // Any result other than 0 fails the calling test here.
        Assert.Equal(0, Login(user, out dataOut, out error));
    }

    private void RestartHost()
    {
        // Aborting ends the server sessions and with them the logged-in user, while the static
        // database and its tables stay.
        host.Abort();
        host = AppService.Open(port);
    }

    private object[] Sql(string sql, params object[] values)
    {
        object rows;
        string error;
        // The SQL goes first and the values after it, bound in order to its ? placeholders:
        // Sql("INSERT INTO sql_emp VALUES (1, ?)", "uno") sends { "INSERT INTO sql_emp VALUES (1,
        // ?)", "uno" }.
        Assert.Equal(0, Client.EjecutarSQL(new object[] { sql }.Concat(values).ToArray(), out rows, out error));
        Assert.Equal("", error);
        return (object[])rows;
    }

    /// <summary>
    /// Makes each insert into table take about a second on the server, and the bridge's calls time out
    /// after a tenth of a second.
    /// </summary>
    private void SlowInserts(string table)
    {
        // slow_n holds 1 to 5000, so the trigger's cross join sums 5000 × 5000 = 25,000,000
        // products per inserted row; IF NOT EXISTS is needed because the table stays in the shared
        // database after the first test creates it.
        Sql("CREATE TABLE IF NOT EXISTS slow_n AS WITH RECURSIVE n(i) AS (SELECT 1 UNION ALL SELECT i + 1 FROM n LIMIT 5000) SELECT i FROM n");
        Sql("CREATE TRIGGER " + table + "_slow AFTER INSERT ON " + table + " BEGIN SELECT SUM(a.i * b.i) FROM slow_n a, slow_n b; END");
        // Reads the bridge's private field named com by reflection; if that field is renamed,
        // GetField gives null and this line throws NullReferenceException.
        object channel = typeof(KNmHeemp).GetField("com", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(bridge);
        ((IClientChannel)channel).OperationTimeout = TimeSpan.FromSeconds(0.1);
    }

    /// <summary>The rows that sql reads once the client has set the server and logged in again.</summary>
    private object[] SqlAfterLogin(string sql)
    {
        // Used after a timeout, so the result shows whether the server still finished the write
        // the client gave up on.
        Client.Set_Appserver("127.0.0.1", port.ToString());
        Login("ana");
        return Sql(sql);
    }

    private static DataTable Table(object packet)
    {
        DataTable table = new DataTable();
        table.ReadXml(new StringReader((string)packet));
        // Marks the loaded rows unchanged, so GetChanges later holds only the edits a test makes.
        table.AcceptChanges();
        return table;
    }

    private DataTable Records(string provider, out int recsOut)
    {
        // No values are bound here, as in Program.
        object parameters = DBNull.Value;
        return Table(Provider.AS_GetRecords(provider, -1, out recsOut, 0, null, ref parameters, ref ownerData));
    }

    private object ApplyUpdates(DataTable table, out int errorCount)
    {
        StringWriter delta = new StringWriter();
        // GetChanges gives null when nothing changed, so the table must hold edits; the DiffGram
        // keeps old and new values, and the table name is sent as the provider name.
        table.GetChanges().WriteXml(delta, XmlWriteMode.DiffGram);
        return Provider.AS_ApplyUpdates(table.TableName, delta.ToString(), 0, out errorCount, ref ownerData);
    }

    [Fact]
    public void LoginAnswersTheUserAndRefusesAnEmptyOne()
    {
        object dataOut;
        string error;
        Assert.Equal(0, Login("ana", out dataOut, out error));
        // The server echoes the user in the output data.
        Assert.Equal(new object[] { "ana" }, dataOut);

        Assert.Equal(1, Login("", out dataOut, out error));
        Assert.Equal("Usuario requerido", error);
    }

    [Fact]
    public void ServerDateIsNow()
    {
        // A one-minute window on each side allows for the time a call takes.
        Assert.InRange(Client.BuscarFechaServidor(), DateTime.Now.AddMinutes(-1), DateTime.Now.AddMinutes(1));
    }

    [Fact]
    public void SqlRunsWithValuesAndReportsErrors()
    {
        Login("ana");
        Sql("CREATE TABLE sql_emp (id INTEGER, name TEXT)");
        Sql("INSERT INTO sql_emp VALUES (1, ?)", "uno");
        // SQLite INTEGER values come back as long, hence 1L.
        Assert.Equal(new object[] { new object[] { 1L, "uno" } }, Sql("SELECT * FROM sql_emp"));

        object rows;
        string error;
        // An SQL error gives result 1 with the SQLite message, not an exception.
        Assert.Equal(1, Client.EjecutarSQL(new object[] { "SELECT nada FROM sql_emp" }, out rows, out error));
        Assert.Contains("no such column: nada", error);

        SlowInserts("sql_emp");
        COMException e = Assert.Throws<COMException>(() => Client.EjecutarSQL(new object[] { "INSERT INTO sql_emp VALUES (2, 'dos')" }, out rows, out error));
        Assert.Contains("El tiempo de inactividad ha sido superado", e.Message);
        // A count of 1 shows the server inserted row 2 even though the client timed out.
        Assert.Equal(new object[] { new object[] { 1L } }, SqlAfterLogin("SELECT COUNT(*) FROM sql_emp WHERE id = 2"));
    }

    [Fact]
    public void ProvidersAreRead()
    {
        Login("ana");
        Sql("CREATE TABLE read_emp (id INTEGER PRIMARY KEY, name TEXT)");
        Sql("INSERT INTO read_emp VALUES (1, 'a'), (2, 'b')");
        Assert.Contains("read_emp", ((string)Provider.AS_GetProviderNames()).Split(','));

        int recsOut;
        // A single value rather than an array, bound to the one ? in the command.
        object parameters = 2;
        DataTable table = Table(Provider.AS_GetRecords("read_emp", -1, out recsOut, 0, "SELECT * FROM read_emp WHERE id = ?", ref parameters, ref ownerData));
        Assert.Equal(1, recsOut);
        Assert.Equal("b", table.Rows[0]["name"]);
        // Asserts that the bridge leaves "" in the ref Params after the call.
        Assert.Equal("", parameters);
        Assert.Equal(2, Records("read_emp", out recsOut).Rows.Count);
        Assert.Equal(2, recsOut);

        Assert.Equal("id,name", Provider.AS_GetParams("read_emp", ref ownerData));
        // Row 1 is matched against rowid, which id aliases as INTEGER PRIMARY KEY.
        Assert.Equal("a", Table(Provider.AS_RowRequest("read_emp", 1, 0, ref ownerData)).Rows[0]["name"]);
        Assert.Equal("b", Provider.AS_DataRequest("read_emp", new object[] { "SELECT name FROM read_emp WHERE id = ?", 2 }));
        // With no SQL in Data the server counts the table's rows: 2, as a long.
        Assert.Equal(2L, Provider.AS_DataRequest("read_emp", DBNull.Value));
        Assert.Equal("owner", ownerData);
    }

    [Fact]
    public void ProvidersAreWritten()
    {
        Login("ana");
        Sql("CREATE TABLE write_emp (id INTEGER PRIMARY KEY, name TEXT)");
        Sql("INSERT INTO write_emp VALUES (1, 'a')");
        int recsOut, errorCount;
        DataTable table = Records("write_emp", out recsOut);
        // The name is what ApplyUpdates sends as the provider, so it must match the server table.
        table.TableName = "write_emp";
        table.Rows[0]["name"] = "b";
        table.Rows.Add(2, "c");
        // When the server reports no errors the client gets DBNull.Value.
        Assert.Equal(DBNull.Value, ApplyUpdates(table, out errorCount));
        Assert.Equal(0, errorCount);
        Assert.Equal(new object[] { new object[] { 1L, "b" }, new object[] { 2L, "c" } }, Sql("SELECT * FROM write_emp ORDER BY id"));

        table.AcceptChanges();
        // After AcceptChanges only this row is sent, and id 2 already exists, so the server
        // reports one row error instead of failing the whole update.
        table.Rows.Add(2, "d");
        Assert.Contains("UNIQUE constraint failed", (string)ApplyUpdates(table, out errorCount));
        Assert.Equal(1, errorCount);

        object parameters = 1;
        Provider.AS_Execute("write_emp", "UPDATE write_emp SET name = 'z' WHERE id = ?", ref parameters, ref ownerData);
        Assert.Equal(new object[] { new object[] { "z" } }, Sql("SELECT name FROM write_emp WHERE id = 1"));

        SlowInserts("write_emp");
        // Drops the refused row 2 "d", so the next delta holds only row 3.
        table.RejectChanges();
        table.Rows.Add(3, "e");
        COMException e = Assert.Throws<COMException>(() => ApplyUpdates(table, out errorCount));
        Assert.Contains("El tiempo de inactividad ha sido superado", e.Message);
        Assert.Equal(new object[] { new object[] { "e" } }, SqlAfterLogin("SELECT name FROM write_emp WHERE id = 3"));
    }

    [Fact]
    public void GenericSendsTheDataBack()
    {
        Login("ana");
        object dataOut;
        Assert.Equal(2, Client.Generic(new object[] { "a", 1 }, out dataOut));
        Assert.Equal(new object[] { "a", 1 }, dataOut);
        // A DBNull.Value input comes back as { "" }, counted as one item.
        Assert.Equal(1, Client.Generic(DBNull.Value, out dataOut));
        Assert.Equal(new object[] { "" }, dataOut);
    }

    [Fact]
    public void ProgramExitIsRecordedForTheCompany()
    {
        // SALIDAS is shared by the whole run, so a user found in no other test keeps the query to
        // this test's row.
        Login("salida_user");
        // The company is kept in the server session and must be set before ActualizarSalidas
        // writes it.
        Client.AsignaEmpresa(new object[] { "01" });
        Client.ActualizarSalidas("P1");
        Assert.Equal(new object[] { new object[] { "salida_user", "01", "P1" } }, Sql("SELECT * FROM SALIDAS WHERE USUARIO = ?", "salida_user"));
    }

    [Fact]
    public void RmtNumbersFollowEachOther()
    {
        Login("ana");
        // The number is the new RMT rowid, so only the step between two calls is fixed, not the
        // first value.
        int first = Client.GenerarRMT(new object[] { "a", 1 });
        Assert.Equal(first + 1, Client.GenerarRMT(new object[] { "b" }));
    }

    [Fact]
    public void ProgramPathsAreFound()
    {
        Login("ana");
        Sql("INSERT INTO PROGRAMAS VALUES (?, ?)", "PATH_PROG", "/opt/prog");
        object paths;
        Client.BuscarPathProgramaArreglo(new object[] { "PATH_PROG", "NO_PROG" }, "", "", "", out paths);
        Assert.Equal(new object[] { "/opt/prog", "" }, paths);
    }

    [Fact]
    public void CallsAfterARestartReconnectAndReplayTheLogin()
    {
        Login("ana");
        Sql("CREATE TABLE restart_emp (id INTEGER PRIMARY KEY, name TEXT)");
        RestartHost();
        int recsOut, errorCount;
        // The table made before the restart still exists, empty, because the database outlives the
        // host.
        DataTable table = Records("restart_emp", out recsOut);
        Assert.Equal(0, recsOut);

        RestartHost();
        table.TableName = "restart_emp";
        table.Rows.Add(1, "a");
        Assert.Equal(DBNull.Value, ApplyUpdates(table, out errorCount));

        RestartHost();
        Assert.Equal(new object[] { new object[] { 1L, "a" } }, Sql("SELECT * FROM restart_emp"));

        RestartHost();
        object dataOut;
        COMException e = Assert.Throws<COMException>(() => Client.Generic(new object[] { "a" }, out dataOut));
        Assert.Contains("El tiempo de inactividad ha sido superado", e.Message);
    }

    [Fact]
    public void RefusedReplayReachesTheClient()
    {
        object dataOut;
        string error;
        // The refused login is what gets replayed after the restart, and its error reaches the
        // client as the COMException message.
        Assert.Equal(1, Login("", out dataOut, out error));
        RestartHost();
        COMException e = Assert.Throws<COMException>(() => Client.EjecutarSQL(new object[] { "SELECT 1" }, out dataOut, out error));
        Assert.Equal("Usuario requerido", e.Message);
    }

    [Fact]
    public void ServerFaultReachesTheClient()
    {
        object dataOut;
        string error;
        COMException e = Assert.Throws<COMException>(() => Client.EjecutarSQL(new object[] { "SELECT 1" }, out dataOut, out error));
        // Without a login the server faults, and the fault's text becomes the COMException
        // message.
        Assert.Equal("Sesión no iniciada", e.Message);
    }

    [Fact]
    public void WrongArgumentIsReportedWithItsType()
    {
        Login("ana");
        // A string where an array is expected must surface with the .NET exception type in the
        // message.
        COMException e = Assert.Throws<COMException>(() => Client.GenerarRMT("x"));
        Assert.Contains("System.InvalidCastException", e.Message);
    }
}
