// Hace la parte del cliente Delphi: mono Cliente.exe HOST PUERTO USUARIO CLAVE [SQL]
using System;
using System.Linq;
using AppServerBridge;

namespace Cliente
{
    public static class Programa
    {
        static string Fila(object pFila)
        {
            // Each row arrives as an object[] of column values; null values print as NULL and the
            // values are joined with " | ".
            return string.Join(" | ", ((object[])pFila).Select(v => v ?? "NULL"));
        }

        /// <summary>
        /// Arguments are, in order, host, port, user, key and an optional SQL statement; any
        /// missing argument among the first four makes the indexing below throw before anything is
        /// sent.
        /// </summary>
        public static int Main(string[] args)
        {
            using (KNmOPSIF app = new KNmOPSIF())
            {
                object datos, parametros, owner = null;
                string error;
                int recs;
                // The server address must be set before ProgramLogin, because the login is the
                // first call sent to it.
                app.Set_Appserver(args[0], args[1]);
                // A nonzero result means the login failed: its error text is printed and the
                // program exits with code 1 without running any query.
                if (app.ProgramLogin(new object[] { args[2], args[3] }, out datos, out error) != 0)
                {
                    Console.WriteLine(error);
                    return 1;
                }
                if (args.Length > 4)
                {
                    if (app.EjecutarSQL(new object[] { args[4] }, out datos, out error) != 0)
                        Console.WriteLine(error);
                    else
                        foreach (object fila in (object[])datos)
                            Console.WriteLine(Fila(fila));
                }
                Console.WriteLine("Fecha del servidor: " + app.BuscarFechaServidor());
                // AS_GetProviderNames gives the table names as one comma-separated string; each
                // table is dumped whole (Count -1, no command text, Params set to DBNull as the
                // tests do).
                foreach (string tabla in ((string)app.AS_GetProviderNames()).Split(','))
                {
                    Console.WriteLine("== " + tabla);
                    parametros = DBNull.Value;
                    foreach (object fila in (object[])app.AS_GetRecords(tabla, -1, out recs, 0, null, ref parametros, ref owner))
                        Console.WriteLine(Fila(fila));
                }
            }
            return 0;
        }
    }
}
