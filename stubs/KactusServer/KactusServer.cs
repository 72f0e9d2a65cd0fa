// Stand-in del servidor de aplicaciones Kactus: un servicio WCF bajo Mono con los datos en una base SQLite en memoria.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.ServiceModel;
using AppServerBridge.ServiceReference;
using KactusDiscovery;
using Mono.Data.Sqlite;

namespace KactusServer
{
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.PerSession, IncludeExceptionDetailInFaults = true)]
    public class Servidor : IAppServerWcfContract
    {
        // Una sola base para toda la vida del proceso
        static readonly SqliteConnection db = Abrir();
        static Dictionary<string, string> usuarios = new Dictionary<string, string>();
        static TextWriter log = Console.Out;

        // Datos de la sesion
        string usuario = "";
        string empresa = "";

        public static void Main(string[] args)
        {
            Iniciar(int.Parse(args[0]), args.Skip(1).ToArray(), Console.Out);
            Console.WriteLine("Escuchando en net.tcp://127.0.0.1:" + args[0] + "/ (Ctrl+C para salir)");
            System.Threading.Thread.Sleep(System.Threading.Timeout.Infinite);
        }

        //Inicia el servicio en el puerto con los usuarios USUARIO=CLAVE; cada login se escribe en pLog
        public static ServiceHost Iniciar(int pPuerto, string[] pUsuarios, TextWriter pLog)
        {
            foreach (string par in pUsuarios)
            {
                string[] partes = par.Split(new[] { '=' }, 2);
                usuarios[partes[0]] = partes[1];
            }
            log = pLog;
            ServiceHost host = new ServiceHost(typeof(Servidor));
            KnownTypesSerializerBehavior.Apply(host.AddServiceEndpoint(typeof(IAppServerWcfContract),
                new NetTcpBinding(SecurityMode.None), "net.tcp://127.0.0.1:" + pPuerto + "/"));
            host.Open();
            return host;
        }

        static SqliteConnection Abrir()
        {
            SqliteConnection con = new SqliteConnection("Data Source=:memory:");
            con.Open();
            new SqliteCommand("create table salidas(programa, usuario, empresa); create table programas(codigo, ruta); create table rmt(datos)", con).ExecuteNonQuery();
            return con;
        }

        static SqliteCommand Comando(string pSql, object[] pValores)
        {
            SqliteCommand cmd = new SqliteCommand(pSql, db);
            for (int i = 0; i < pValores.Length; i++)
                cmd.Parameters.AddWithValue("@p" + i, pValores[i]);
            return cmd;
        }

        //Ejecuta la sentencia y devuelve sus filas (DBNull viaja como null); los errores de SQLite van como FaultException
        static object[] Filas(string pSql, int pMaximo, params object[] pValores)
        {
            lock (db)
            {
                try
                {
                    List<object> filas = new List<object>();
                    using (SqliteDataReader rd = Comando(pSql, pValores).ExecuteReader())
                    {
                        while ((pMaximo < 0 || filas.Count < pMaximo) && rd.Read())
                        {
                            object[] fila = new object[rd.FieldCount];
                            rd.GetValues(fila);
                            filas.Add(fila.Select(v => v is DBNull ? null : v).ToArray());
                        }
                    }
                    return filas.ToArray();
                }
                catch (SqliteException e)
                {
                    throw new FaultException(e.Message);
                }
            }
        }

        static int Ejecutar(string pSql, params object[] pValores)
        {
            lock (db)
            {
                try
                {
                    return Comando(pSql, pValores).ExecuteNonQuery();
                }
                catch (SqliteException e)
                {
                    throw new FaultException(e.Message);
                }
            }
        }

        static string[] Columnas(string pTabla)
        {
            return Filas("pragma table_info(\"" + pTabla + "\")", -1).Select(f => (string)((object[])f)[1]).ToArray();
        }

        //Filas de la tabla cuya primera columna es uno de los valores
        static object[] FilasPorClave(string pTabla, object[] pClaves)
        {
            string en = string.Join(",", pClaves.Select((c, i) => "@p" + i));
            return Filas("select * from \"" + pTabla + "\" where \"" + Columnas(pTabla)[0] + "\" in (" + en + ")", -1, pClaves);
        }

        public int ProgramLogin(object[] pDataIN, out object[] pDataOUT, out string pStError)
        {
            string clave;
            if (usuarios.TryGetValue((string)pDataIN[0], out clave) && clave == (string)pDataIN[1])
            {
                usuario = (string)pDataIN[0];
                log.WriteLine("Login: " + usuario);
                pDataOUT = new object[] { usuario };
                pStError = "";
                return 0;
            }
            pDataOUT = new object[0];
            pStError = "Usuario o clave incorrectos";
            return 1;
        }

        public int EjecutarSQL(object[] pDataIN, out object[] pDataOUT, out string pStError)
        {
            try
            {
                pDataOUT = Filas((string)pDataIN[0], -1);
                pStError = "";
                return 0;
            }
            catch (FaultException e)
            {
                pDataOUT = new object[0];
                pStError = e.Message;
                return 1;
            }
        }

        public object AS_GetProviderNames()
        {
            return string.Join(",", Filas("select name from sqlite_master where type = 'table' order by name", -1).Select(f => ((object[])f)[0]));
        }

        public object AS_GetParams(string ProviderName, ref object OwnerData)
        {
            return Columnas(ProviderName).Cast<object>().ToArray();
        }

        /// <summary>
        /// Options, Params and OwnerData are ignored here, whereas MIDAS IAppServer uses Options to
        /// choose what goes into the returned packet, such as metadata. Count keeps the MIDAS
        /// meaning: -1 returns every row.
        /// </summary>
        public object AS_GetRecords(string ProviderName, int Count, out int RecsOut, int Options, string CommandText, ref object[] Params, ref object OwnerData)
        {
            object[] filas = Filas(CommandText == "" ? "select * from \"" + ProviderName + "\"" : CommandText, Count);
            RecsOut = filas.Length;
            return filas;
        }

        /// <summary>
        /// This stub ignores MaxErrors and keeps inserting after any number of failures, and it
        /// always returns null. MIDAS IAppServer instead stops applying once more than MaxErrors
        /// errors occur (-1 means no limit) and returns a packet with the records that failed. Here
        /// Delta is read as a plain array of rows, each sent as an INSERT, rather than as a MIDAS
        /// delta packet that can also carry updates and deletes.
        /// </summary>
        public object AS_ApplyUpdates(string ProviderName, object Delta, int MaxErrors, out int ErrorCount, ref object OwnerData)
        {
            ErrorCount = 0;
            foreach (object[] fila in (object[])Delta)
            {
                try
                {
                    Ejecutar("insert into \"" + ProviderName + "\" values (" + string.Join(",", fila.Select((v, i) => "@p" + i)) + ")", fila);
                }
                catch (FaultException)
                {
                    ErrorCount++;
                }
            }
            return null;
        }

        public object AS_RowRequest(string ProviderName, object Row, int RequestType, ref object OwnerData)
        {
            return FilasPorClave(ProviderName, new[] { Row }).FirstOrDefault();
        }

        public object AS_DataRequest(string ProviderName, object[] Data)
        {
            return FilasPorClave(ProviderName, Data);
        }

        public void AS_Execute(string ProviderName, string CommandText, ref object Params, ref object OwnerData)
        {
            Params = Ejecutar(CommandText);
        }

        public int Generic(object[] pDataIN, out object[] pDataOUT)
        {
            pDataOUT = pDataIN;
            return pDataIN.Length;
        }

        public DateTime BuscarFechaServidor()
        {
            return DateTime.Now;
        }

        public void AsignaEmpresa(object[] pDataIN)
        {
            empresa = (string)pDataIN[0];
        }

        public void ActualizarSalidas(string pStCodProg)
        {
            Ejecutar("insert into salidas values (@p0, @p1, @p2)", pStCodProg, usuario, empresa);
        }

        public void BuscarPathProgramaArreglo(object[] pArrPrograma, string pStParams, string pStTipUsua, string pStCodUsua, out object[] pDataOUT)
        {
            pDataOUT = pArrPrograma.Select(p => Filas("select ruta from programas where codigo = @p0", 1, p))
                .Select(f => f.Length == 0 ? "" : ((object[])f[0])[0] + pStParams).ToArray<object>();
        }

        public int GenerarRMT(object[] pDataIN)
        {
            return (int)(long)((object[])Filas("insert into rmt values (@p0); select last_insert_rowid()", 1, string.Join(",", pDataIN))[0])[0];
        }
    }
}
