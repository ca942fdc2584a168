/*
 * Runs a sample session against an application server given on the command line as host, port,
 * user and password. It logs in and stops if the login is refused, then picks a company and builds
 * and fills a clientes table through EjecutarSQL. It then reads the table back, adds a row through
 * the data-provider calls and prints each answer.
 */
using System;
using System.Linq;
using KNmResfaBD;

namespace Cliente
{
    /// <summary>
    /// Does the desktop client's part: Cliente host port user password
    /// </summary>
    class Program
    {
        /// <summary>
        /// Nested object[] results are printed recursively, so a row set of two rows shows as [[1,
        /// Cliente 1], [2, Cliente 2]].
        /// </summary>
        static string Texto(object o)
        {
            return o is object[] a ? "[" + string.Join(", ", a.Select(Texto)) + "]" : Convert.ToString(o);
        }

        static void Main(string[] args)
        {
            using (var k = new KNmResfa())
            {
                k.Set_Appserver(args[0], args[1]);
                object datos, ownerData = null, parametros = DBNull.Value;
                string error;
                int n = k.ProgramLogin(new object[] { args[2], args[3] }, out datos, out error);
                Console.WriteLine("ProgramLogin: " + n + " " + Texto(datos) + " " + error);
                // Any code but 0 means the login failed, and error holds the reason.
                if (n != 0)
                    return;
                k.AsignaEmpresa(new object[] { "EMPRESA1" });
                k.EjecutarSQL(new object[] { "create table clientes(id, nombre)" }, out datos, out error);
                for (int i = 1; i <= 2; i++)
                    Console.WriteLine("EjecutarSQL: " + k.EjecutarSQL(new object[] { "insert into clientes values (@p1, @p2)", i, "Cliente " + i }, out datos, out error) + error);
                Console.WriteLine("AS_GetProviderNames: " + Texto(k.AS_GetProviderNames()));
                Console.WriteLine("AS_GetRecords: " + Texto(k.AS_GetRecords("clientes", -1, out n, 0, "", ref parametros, ref ownerData)));
                Console.WriteLine("AS_ApplyUpdates: " + Texto(k.AS_ApplyUpdates("clientes", new object[] { new object[] { 3, "Cliente 3" } }, -1, out n, ref ownerData)) + " errores " + n);
                Console.WriteLine("BuscarFechaServidor: " + k.BuscarFechaServidor());
            }
        }
    }
}
