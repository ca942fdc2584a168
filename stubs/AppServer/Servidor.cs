// Stand-in for the application server that KNmResfa calls: not the real server, only a plain host of
// IKNmResfaWCF whose answers are computed from each call's input and from one SQLite database kept
// in memory for the life of the process, so that the library's jobs can run here.
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using System.ServiceModel.Description;
using System.Threading;
using KactusDiscovery;
using KNmResfaBD.ServiceReference;
using Mono.Data.Sqlite;

namespace AppServer
{
    public class Servidor : ServiceHost
    {
        public readonly string User, Password;
        public readonly int IdleSeconds;

        public Servidor(int port, string user, string password, int idleSeconds) : base(typeof(Sesion))
        {
            User = user;
            Password = password;
            IdleSeconds = idleSeconds;
            KnownTypesBehavior.Apply(AddServiceEndpoint(typeof(IKNmResfaWCF), new NetTcpBinding(SecurityMode.None),
                "net.tcp://localhost:" + port + "/IKNmResfaWCF"));
            Description.Behaviors.Find<ServiceDebugBehavior>().IncludeExceptionDetailInFaults = true;
        }

        static void Main(string[] args)
        {
            var host = new Servidor(args.Length > 0 ? int.Parse(args[0]) : 8523, args.Length > 1 ? args[1] : "usuario",
                args.Length > 2 ? args[2] : "clave", args.Length > 3 ? int.Parse(args[3]) : 600);
            host.Open();
            Console.WriteLine("Servidor en " + host.Description.Endpoints[0].Address);
            Thread.Sleep(Timeout.Infinite);
        }
    }

    [ServiceBehavior(InstanceContextMode = InstanceContextMode.PerSession)]
    public class Sesion : IKNmResfaWCF
    {
        private static readonly SqliteConnection db = Abrir();
        private readonly Servidor host = (Servidor)OperationContext.Current.Host;
        private readonly Timer inactividad;
        private object user, company;

        public Sesion()
        {
            // Mono does not end idle sessions by itself, so the session's own timer aborts its channel.
            var channel = OperationContext.Current.Channel;
            inactividad = new Timer(_ => channel.Abort());
        }

        private static SqliteConnection Abrir()
        {
            var c = new SqliteConnection("Data Source=:memory:");
            c.Open();
            new SqliteCommand("create table programas(codigo, ruta); create table salidas(programa, usuario, fecha);" +
                " create table rmt(id integer primary key, datos)", c).ExecuteNonQuery();
            return c;
        }

        /// <summary>Runs sql with values bound as @p1, @p2, ...; returns its rows, each an object[].</summary>
        private static object[] Consultar(string sql, IEnumerable<object> values)
        {
            lock (db)
                using (var cmd = new SqliteCommand(sql, db))
                {
                    int i = 0;
                    foreach (var v in values ?? new object[0])
                        cmd.Parameters.AddWithValue("@p" + ++i, v ?? DBNull.Value);
                    var rows = new List<object>();
                    using (var r = cmd.ExecuteReader())
                        while (r.Read())
                        {
                            var row = new object[r.FieldCount];
                            r.GetValues(row);
                            rows.Add(row.Select(x => x is DBNull ? null : x).ToArray());
                        }
                    return rows.ToArray();
                }
        }

        private static object[] PrimeraColumna(object[] rows)
        {
            return rows.Select(r => ((object[])r)[0]).ToArray();
        }

        private void Llamada()
        {
            inactividad.Change(host.IdleSeconds * 1000, Timeout.Infinite);
            if (user == null)
                throw new FaultException("La sesion no ha ingresado con ProgramLogin");
        }

        public int ProgramLogin(object[] pDataIN, out object[] pDataOUT, out string pStError)
        {
            inactividad.Change(host.IdleSeconds * 1000, Timeout.Infinite);
            pDataOUT = null;
            pStError = "";
            if (!(pDataIN?.Length > 1 && Equals(pDataIN[0], host.User) && Equals(pDataIN[1], host.Password)))
            {
                pStError = "Usuario o clave no validos";
                return 1;
            }
            user = host.User;
            pDataOUT = new object[] { user };
            return 0;
        }

        public DateTime BuscarFechaServidor()
        {
            Llamada();
            return DateTime.Now;
        }

        public void AsignaEmpresa(object[] pDataIN)
        {
            Llamada();
            company = pDataIN[0];
        }

        public int Generic(object[] pDataIN, out object[] pDataOUT)
        {
            Llamada();
            pDataOUT = new[] { user, company }.Concat(pDataIN).ToArray();
            return pDataIN.Length;
        }

        public int EjecutarSQL(object[] pDataIN, out object[] pDataOUT, out string pStError)
        {
            Llamada();
            pDataOUT = null;
            pStError = "";
            try
            {
                pDataOUT = Consultar((string)pDataIN[0], pDataIN.Skip(1));
                return 0;
            }
            catch (SqliteException e)
            {
                pStError = e.Message;
                return 1;
            }
        }

        public void ActualizarSalidas(string pStCodProg)
        {
            Llamada();
            Consultar("insert into salidas values (@p1, @p2, @p3)", new[] { pStCodProg, user, DateTime.Now });
        }

        public void BuscarPathProgramaArreglo(object[] pArrPrograma, string pStParams, string pStTipUsua, string pStCodUsua, out object[] pDataOUT)
        {
            Llamada();
            pDataOUT = pArrPrograma.Select(p => PrimeraColumna(Consultar("select ruta from programas where codigo = @p1", new[] { p }))
                .FirstOrDefault() ?? "").ToArray();
        }

        public int GenerarRMT(object[] pDataIN)
        {
            Llamada();
            return Convert.ToInt32(PrimeraColumna(Consultar("insert into rmt(datos) values (@p1); select last_insert_rowid()",
                new[] { string.Join(";", pDataIN) }))[0]);
        }

        public object AS_GetProviderNames()
        {
            Llamada();
            return PrimeraColumna(Consultar("select name from sqlite_master where type = 'table'", null));
        }

        public object AS_GetParams(string ProviderName, ref object OwnerData)
        {
            Llamada();
            return PrimeraColumna(Consultar("select name from pragma_table_info(@p1)", new[] { ProviderName }));
        }

        public object AS_GetRecords(string ProviderName, int Count, out int RecsOut, int Options, string CommandText, ref object[] Params, ref object OwnerData)
        {
            Llamada();
            var rows = Consultar(CommandText == "" ? "select * from " + ProviderName : CommandText, Params);
            if (Count != -1)
                rows = rows.Take(Count).ToArray();
            RecsOut = rows.Length;
            return rows;
        }

        public object AS_RowRequest(string ProviderName, object Row, int RequestType, ref object OwnerData)
        {
            var key = ((object[])AS_GetParams(ProviderName, ref OwnerData))[0];
            return Consultar("select * from " + ProviderName + " where " + key + " = @p1", new[] { Row }).FirstOrDefault();
        }

        public object AS_DataRequest(string ProviderName, object[] Data)
        {
            Llamada();
            return Data;
        }

        public object AS_ApplyUpdates(string ProviderName, object Delta, int MaxErrors, out int ErrorCount, ref object OwnerData)
        {
            Llamada();
            var errores = new List<object>();
            foreach (object[] row in (object[])Delta)
                try
                {
                    Consultar("insert into " + ProviderName + " values (" + string.Join(", ", row.Select((v, i) => "@p" + (i + 1))) + ")", row);
                }
                catch (SqliteException e)
                {
                    errores.Add(e.Message);
                }
            ErrorCount = errores.Count;
            return errores.Count == 0 ? null : errores.ToArray();
        }

        public void AS_Execute(string ProviderName, string CommandText, ref object Params, ref object OwnerData)
        {
            Llamada();
            Consultar(CommandText, Params as object[]);
        }
    }
}
