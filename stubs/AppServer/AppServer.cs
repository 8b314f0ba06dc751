// Stand-in for the application server, not the real one: it serves IAppServiceWCF over net.tcp
// from one in-memory SQLite database, so that KNmHeemp can be run and tested.
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.Threading;
using ComAppServerBridge.ServiceReference;
using Mono.Data.Sqlite;

namespace AppServer
{
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.PerSession, IncludeExceptionDetailInFaults = true)]
    public class AppService : IAppServiceWCF
    {
        private static readonly SqliteConnection Db = OpenDatabase();
        private string user;
        private string company;

        public static void Main(string[] args)
        {
            Open(int.Parse(args[0]));
            Console.WriteLine("AppServer listening on net.tcp://127.0.0.1:" + args[0] + "/");
            Thread.Sleep(Timeout.Infinite);
        }

        public static ServiceHost Open(int port)
        {
            ServiceHost host = new ServiceHost(typeof(AppService));
            host.AddServiceEndpoint(typeof(IAppServiceWCF), new NetTcpBinding(SecurityMode.None), "net.tcp://127.0.0.1:" + port + "/");
            host.Open();
            return host;
        }

        private static SqliteConnection OpenDatabase()
        {
            SqliteConnection db = new SqliteConnection("Data Source=:memory:");
            db.Open();
            new SqliteCommand("CREATE TABLE \"SALIDAS\" (USUARIO TEXT, EMPRESA TEXT, COD_PROG TEXT);" +
                "CREATE TABLE \"RMT\" (USUARIO TEXT, EMPRESA TEXT, DATOS TEXT);" +
                "CREATE TABLE \"PROGRAMAS\" (COD_PROG TEXT, PATH TEXT)", db).ExecuteNonQuery();
            return db;
        }

        private void RequireLogin()
        {
            if (user == null)
                throw new FaultException("Sesión no iniciada");
        }

        private static string Quote(string name)
        {
            return "\"" + name.Replace("\"", "\"\"") + "\"";
        }

        /// <summary>A command for sql with values bound in order to its ? placeholders.</summary>
        private static SqliteCommand Command(string sql, IEnumerable<object> values)
        {
            SqliteCommand command = new SqliteCommand(sql, Db);
            foreach (object value in values)
                command.Parameters.Add(new SqliteParameter { Value = value });
            return command;
        }

        private static object[] Values(IDataRecord record)
        {
            object[] values = new object[record.FieldCount];
            record.GetValues(values);
            return values.Select(v => v is DBNull ? null : v).ToArray();
        }

        /// <summary>The data packet of at most count rows (all when count is negative) that sql reads.</summary>
        private static string Packet(string provider, string sql, IEnumerable<object> values, int count, out int rows)
        {
            DataTable table = new DataTable(provider);
            lock (Db)
                using (IDataReader reader = Command(sql, values).ExecuteReader())
                {
                    for (int i = 0; i < reader.FieldCount; i++)
                        table.Columns.Add(reader.GetName(i));
                    while ((count < 0 || table.Rows.Count < count) && reader.Read())
                        table.Rows.Add(Values(reader));
                }
            rows = table.Rows.Count;
            StringWriter writer = new StringWriter();
            table.WriteXml(writer, XmlWriteMode.WriteSchema);
            return writer.ToString();
        }

        private static object Scalar(string sql, IEnumerable<object> values)
        {
            lock (Db)
            {
                object value = Command(sql, values).ExecuteScalar();
                return value is DBNull ? null : value;
            }
        }

        public object AS_ApplyUpdates(string ProviderName, object Delta, int MaxErrors, out int ErrorCount, ref object OwnerData)
        {
            RequireLogin();
            DataSet changes = new DataSet();
            lock (Db)
            {
                SqliteDataAdapter adapter = new SqliteDataAdapter("SELECT * FROM " + Quote(ProviderName), Db);
                adapter.FillSchema(changes, SchemaType.Source, ProviderName);
                changes.ReadXml(new StringReader((string)Delta), XmlReadMode.DiffGram);
                adapter.ContinueUpdateOnError = true;
                new SqliteCommandBuilder(adapter);
                adapter.Update(changes, ProviderName);
            }
            string[] errors = changes.Tables[ProviderName].GetErrors().Select(r => r.RowError).ToArray();
            ErrorCount = errors.Length;
            return errors.Length == 0 ? null : string.Join("\n", errors);
        }

        public object AS_GetRecords(string ProviderName, int Count, out int RecsOut, int Options, string CommandText, ref object[] Params, ref object OwnerData)
        {
            RequireLogin();
            string sql = string.IsNullOrEmpty(CommandText) ? "SELECT * FROM " + Quote(ProviderName) : CommandText;
            return Packet(ProviderName, sql, Params ?? new object[0], Count, out RecsOut);
        }

        public object AS_DataRequest(string ProviderName, object[] Data)
        {
            RequireLogin();
            if (string.IsNullOrEmpty(Data[0] as string))
                return Scalar("SELECT COUNT(*) FROM " + Quote(ProviderName), new object[0]);
            return Scalar((string)Data[0], Data.Skip(1));
        }

        public object AS_GetProviderNames()
        {
            RequireLogin();
            List<string> names = new List<string>();
            lock (Db)
                using (IDataReader reader = Command("SELECT name FROM sqlite_master WHERE type = 'table'", new object[0]).ExecuteReader())
                    while (reader.Read())
                        names.Add(reader.GetString(0));
            return string.Join(",", names);
        }

        public object AS_GetParams(string ProviderName, ref object OwnerData)
        {
            RequireLogin();
            lock (Db)
                using (IDataReader reader = Command("SELECT * FROM " + Quote(ProviderName), new object[0]).ExecuteReader())
                    return string.Join(",", Enumerable.Range(0, reader.FieldCount).Select(reader.GetName));
        }

        public object AS_RowRequest(string ProviderName, object Row, int RequestType, ref object OwnerData)
        {
            RequireLogin();
            int rows;
            return Packet(ProviderName, "SELECT * FROM " + Quote(ProviderName) + " WHERE rowid = ?", new[] { Row }, -1, out rows);
        }

        public void AS_Execute(string ProviderName, string CommandText, ref object Params, ref object OwnerData)
        {
            RequireLogin();
            object[] values = Params == null || "".Equals(Params) ? new object[0] : new[] { Params };
            lock (Db)
                Command(CommandText, values).ExecuteNonQuery();
        }

        public int ProgramLogin(object[] pDataIN, out object[] pDataOUT, out string pStError)
        {
            string login = pDataIN == null || pDataIN.Length == 0 ? null : pDataIN[0] as string;
            if (string.IsNullOrEmpty(login))
            {
                pDataOUT = new object[0];
                pStError = "Usuario requerido";
                return 1;
            }
            user = login;
            pDataOUT = new object[] { user };
            pStError = "";
            return 0;
        }

        public int Generic(object[] pDataIN, out object[] pDataOUT)
        {
            RequireLogin();
            pDataOUT = pDataIN;
            return pDataIN.Length;
        }

        public DateTime BuscarFechaServidor()
        {
            return DateTime.Now;
        }

        public void ActualizarSalidas(string pStCodProg)
        {
            RequireLogin();
            Scalar("INSERT INTO \"SALIDAS\" (USUARIO, EMPRESA, COD_PROG) VALUES (?, ?, ?)", new object[] { user, company, pStCodProg });
        }

        public void BuscarPathProgramaArreglo(object[] pArrPrograma, string pStParams, string pStTipUsua, string pStCodUsua, out object[] pDataOUT)
        {
            RequireLogin();
            pDataOUT = pArrPrograma.Select(p => Scalar("SELECT PATH FROM \"PROGRAMAS\" WHERE COD_PROG = ?", new[] { p }) ?? "").ToArray();
        }

        public int GenerarRMT(object[] pDataIN)
        {
            RequireLogin();
            return Convert.ToInt32(Scalar("INSERT INTO \"RMT\" (USUARIO, EMPRESA, DATOS) VALUES (?, ?, ?); SELECT last_insert_rowid()",
                new object[] { user, company, string.Join(",", pDataIN) }));
        }

        public void AsignaEmpresa(object[] pDataIN)
        {
            RequireLogin();
            company = pDataIN[0] as string;
        }

        public int EjecutarSQL(object[] pDataIN, out object[] pDataOUT, out string pStError)
        {
            RequireLogin();
            List<object> rows = new List<object>();
            try
            {
                lock (Db)
                    using (IDataReader reader = Command((string)pDataIN[0], pDataIN.Skip(1)).ExecuteReader())
                        while (reader.Read())
                            rows.Add(Values(reader));
            }
            catch (SqliteException e)
            {
                pDataOUT = new object[0];
                pStError = e.Message;
                return 1;
            }
            pDataOUT = rows.ToArray();
            pStError = "";
            return 0;
        }
    }
}
