/*
 * Drives KNmOPSIF the way the Delphi client would, against KactusServer.Servidor started in this
 * process on a free loopback port with the single user admin=secreto. The constructor starts the
 * host, points the bridge at it and logs in, so each test starts with a live session, and Dispose
 * closes the bridge, the host and any relay. Servidor keeps its SQLite database and user table in
 * static fields, so tables made by one test stay visible to later ones in the same process, which
 * is why every test uses its own table names. Two tests send traffic through a relay whose cortar
 * flag drops one reply, to check that a call whose answer is lost is not sent again.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.ServiceModel;
using System.Threading;
using AppServerBridge;
using Xunit;

namespace AppServerBridge.Tests
{
    // Cada prueba usa KNmOPSIF como lo haria la Delphi, contra el stand-in del servidor en un puerto libre
    public class KNmOPSIFTests : IDisposable
    {
        readonly int puerto;
        readonly StringWriter log = new StringWriter();
        ServiceHost host;
        TcpListener reenvio;
        /// <summary>
        /// Set by a test and read by the relay threads, hence volatile; it is cleared again once
        /// one reply has been dropped.
        /// </summary>
        volatile bool cortar;
        readonly KNmOPSIF app = new KNmOPSIF();

        public KNmOPSIFTests()
        {
            // Binding to port 0 lets the OS pick a free port; the listener is stopped right away
            // so the host can take that port number.
            TcpListener l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            puerto = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            // Logins are written to log, which the restart test counts.
            host = KactusServer.Servidor.Iniciar(puerto, new[] { "admin=secreto" }, log);
            app.Set_Appserver("127.0.0.1", puerto.ToString());
            object datos;
            string error;
            // The result is not checked here; ProgramLogin_AceptaUsuarioValidoYRechazaClaveErrada
            // checks it. The login also sets the session user that ActualizarSalidas records.
            Login("secreto", out datos, out error);
        }

        public void Dispose()
        {
            app.Dispose();
            host.Close();
            if (reenvio != null)
                reenvio.Stop();
        }

        //Conecta por un reenvio en 127.0.0.2 (mismo puerto) que, con cortar, cierra la conexion en vez de entregar la respuesta
        void ConectarConReenvio()
        {
            object datos;
            string error;
            reenvio = new TcpListener(IPAddress.Parse("127.0.0.2"), puerto);
            reenvio.Start();
            // The accept loop ends when Dispose stops reenvio, which makes AcceptSocket throw
            // SocketException.
            new Thread(() =>
            {
                try
                {
                    for (;;)
                    {
                        // Each client connection gets its own new connection to the real host,
                        // pumped in both directions by two threads.
                        Socket c = reenvio.AcceptSocket(), s = new TcpClient("127.0.0.1", puerto).Client;
                        new Thread(() => Bombear(c, s, false)).Start();
                        new Thread(() => Bombear(s, c, true)).Start();
                    }
                }
                catch (SocketException) { }
            }).Start();
            app.Set_Appserver("127.0.0.2", puerto.ToString());
            Login("secreto", out datos, out error);
        }

        void Bombear(Socket pDe, Socket pA, bool pRespuesta)
        {
            byte[] b = new byte[65536];
            int n;
            try
            {
                // Receive runs before the cortar check, so with cortar set the reply chunk is read
                // and thrown away rather than forwarded.
                while ((n = pDe.Receive(b)) > 0 && !(pRespuesta && cortar))
                    pA.Send(b, n, SocketFlags.None);
            }
            catch (Exception) { }
            // Clearing cortar here limits the loss to a single reply. Closing both sockets then
            // shows the client a broken connection instead of an answer.
            if (pRespuesta)
                cortar = false;
            pDe.Close();
            pA.Close();
        }

        int Login(string clave, out object datos, out string error)
        {
            return app.ProgramLogin(new object[] { "admin", clave }, out datos, out error);
        }

        object[] Sql(string pSql)
        {
            object datos;
            string error;
            Assert.Equal(0, app.EjecutarSQL(new object[] { pSql }, out datos, out error));
            return (object[])datos;
        }

        /// <summary>
        /// Reads the whole table: no command text, no row limit and Params set to DBNull.
        /// </summary>
        object[] Registros(string pTabla)
        {
            object parametros = DBNull.Value, owner = null;
            int recs;
            return (object[])app.AS_GetRecords(pTabla, -1, out recs, 0, null, ref parametros, ref owner);
        }

        [Fact]
        public void ProgramLogin_AceptaUsuarioValidoYRechazaClaveErrada()
        {
            object datos;
            string error;
            // A wrong key returns 1 with the server's exact error text.
            Assert.Equal(1, Login("x", out datos, out error));
            Assert.Equal("Usuario o clave incorrectos", error);
            Assert.Equal(0, Login("secreto", out datos, out error));
            // A successful login returns the user name as its only output value.
            Assert.Equal(new object[] { "admin" }, datos);
        }

        [Fact]
        public void ErrorDelServidor_LlegaComoCOMExceptionConSuTexto()
        {
            object parametros = DBNull.Value, owner = null;
            int recs;
            // The SQLite error becomes a FaultException on the server and reaches the caller as a
            // COMException that still carries the SQLite message.
            COMException e = Assert.Throws<COMException>(() => app.AS_GetRecords("no_existe", -1, out recs, 0, null, ref parametros, ref owner));
            Assert.Contains("no such table: no_existe", e.Message);
        }
    
        [Fact]
        public void ProviderNamesYParams_ListanTablasYColumnas()
        {
            object owner = null;
            Sql("create table prov_a(id, nombre)");
            Sql("create table prov_b(x)");
            string[] nombres = ((string)app.AS_GetProviderNames()).Split(',');
            Assert.Contains("prov_a", nombres);
            Assert.Contains("prov_b", nombres);
            Assert.Equal(new object[] { "id", "nombre" }, app.AS_GetParams("prov_a", ref owner));
        }

        [Fact]
        public void GetRecords_LimitaPorCountYAceptaNullYDBNull()
        {
            object parametros = "x", owner = null;
            int recs;
            Sql("create table reg(id, nombre)");
            Sql("insert into reg values (1, 'a'), (2, 'b')");
            // Count 1 cuts the result to one of the two rows, and RecsOut matches the number of
            // rows returned.
            object[] filas = (object[])app.AS_GetRecords("reg", 1, out recs, 0, "select * from reg", ref parametros, ref owner);
            Assert.Single(filas);
            Assert.Equal(1, recs);
            parametros = DBNull.Value;
            filas = (object[])app.AS_GetRecords("reg", -1, out recs, 0, null, ref parametros, ref owner);
            // SQLite integers come back as long, hence 1L and 2L.
            Assert.Equal(new object[] { new object[] { 1L, "a" }, new object[] { 2L, "b" } }, filas);
            // After a call made with DBNull Params, the bridge leaves Params as an empty string.
            Assert.Equal("", parametros);
        }

        [Fact]
        public void ApplyUpdates_GuardaLasFilasYDevuelveDBNull()
        {
            object owner = null;
            int errores;
            Sql("create table upd(id, nombre)");
            object delta = new object[] { new object[] { 1, "a" }, new object[] { 2, "b" } };
            // The server returns null, which the bridge hands back as DBNull.Value.
            Assert.Equal(DBNull.Value, app.AS_ApplyUpdates("upd", delta, 0, out errores, ref owner));
            Assert.Equal(0, errores);
            Assert.Equal(new object[] { new object[] { 1L, "a" }, new object[] { 2L, "b" } }, Registros("upd"));
            // Si se pierde la respuesta, el delta no se manda otra vez
            ConectarConReenvio();
            cortar = true;
            Assert.Throws<COMException>(() => app.AS_ApplyUpdates("upd", new object[] { new object[] { 3, "c" } }, 0, out errores, ref owner));
            // Three rows means the lost call inserted its row exactly once; a resend would leave
            // four.
            Assert.Equal(3, Registros("upd").Length);
        }

        [Fact]
        public void RowRequestDataRequestYExecute()
        {
            object owner = null, parametros = null;
            Sql("create table fil(id, nombre)");
            Sql("insert into fil values (1, 'a'), (2, 'b'), (3, 'c')");
            // Rows are looked up by their first column, so key 2 gives the row {2, "b"}.
            Assert.Equal(new object[] { 2L, "b" }, app.AS_RowRequest("fil", 2, 0, ref owner));
            Assert.Equal(new object[] { new object[] { 1L, "a" }, new object[] { 3L, "c" } }, app.AS_DataRequest("fil", new object[] { 1, 3 }));
            // DBNull as Data gives an empty result, not an error.
            Assert.Empty((object[])app.AS_DataRequest("fil", DBNull.Value));
            app.AS_Execute("fil", "update fil set nombre = 'z' where id > 1", ref parametros, ref owner);
            // AS_Execute puts the affected-row count into Params: ids 2 and 3 match id > 1, so the
            // count is 2.
            Assert.Equal(2, parametros);
            Assert.Equal(new object[] { new object[] { 2L }, new object[] { 3L } }, Sql("select id from fil where nombre = 'z'"));
        }

        [Fact]
        public void EjecutarSQL_DevuelveFilasOElTextoDelError()
        {
            object datos;
            string error;
            Assert.Equal(new object[] { new object[] { 1L, "a" }, new object[] { 2L, "b" } }, Sql("select 1, 'a' union all select 2, 'b'"));
            // A SQL error does not throw here: EjecutarSQL returns 1 with the SQLite text in
            // error.
            Assert.Equal(1, app.EjecutarSQL(new object[] { "selec 1" }, out datos, out error));
            Assert.Contains("syntax error", error);
            // Si se pierde la respuesta, la sentencia no se ejecuta otra vez
            Sql("create table dup(x)");
            ConectarConReenvio();
            cortar = true;
            Assert.Throws<COMException>(() => app.EjecutarSQL(new object[] { "insert into dup values (1)" }, out datos, out error));
            // The count stays at 1, so the insert whose reply was lost ran only once.
            Assert.Equal(new object[] { new object[] { 1L } }, Sql("select count(*) from dup"));
        }

        [Fact]
        public void BuscarFechaServidor_DaLaHoraDelServidor()
        {
            // Client and server share one clock in this process, so a one-minute window is enough.
            Assert.InRange(app.BuscarFechaServidor(), DateTime.Now.AddMinutes(-1), DateTime.Now.AddMinutes(1));
        }

        [Fact]
        public void Generic_DevuelveLosDatosYMandaDBNullComoVacio()
        {
            object datos;
            Assert.Equal(2, app.Generic(new object[] { 1, "a" }, out datos));
            Assert.Equal(new object[] { 1, "a" }, datos);
            // DBNull input is sent as a single empty string, so the count is 1 and the output is
            // {""}.
            Assert.Equal(1, app.Generic(DBNull.Value, out datos));
            Assert.Equal(new object[] { "" }, datos);
        }

        [Fact]
        public void BuscarPathProgramaArreglo_DaLaRutaOVacio()
        {
            object rutas;
            Sql("insert into programas values ('P1', '/bin/p1')");
            app.BuscarPathProgramaArreglo(new object[] { "P1", "P2" }, " -x", "", "", out rutas);
            // P1 gets its stored path with the parameters appended; P2 has no row and gets "".
            Assert.Equal(new object[] { "/bin/p1 -x", "" }, rutas);
        }

        [Fact]
        public void AsignaEmpresaYActualizarSalidas_RegistranLaSalida()
        {
            app.AsignaEmpresa(new object[] { "EMP1" });
            app.ActualizarSalidas("PROG1");
            // The row joins the session's login user (admin) with the company set by AsignaEmpresa
            // in the same session.
            Assert.Equal(new object[] { new object[] { "PROG1", "admin", "EMP1" } }, Sql("select * from salidas where programa = 'PROG1'"));
        }

        [Fact]
        public void GenerarRMT_DevuelveElIdDeLaFilaNueva()
        {
            int id = app.GenerarRMT(new object[] { "a", "b" });
            // The returned id is the new rowid, and the input values are stored joined with
            // commas.
            Assert.Equal(new object[] { new object[] { "a,b" } }, Sql("select datos from rmt where rowid = " + id));
        }

        [Fact]
        public void TrasReiniciarElServidor_SeConectaDeNuevoYResponde()
        {
            Sql("create table rei as select 7");
            host.Close();
            // The user table is static and the new Iniciar call only adds entries, so
            // admin=secreto stays valid even though no users are passed.
            host = KactusServer.Servidor.Iniciar(puerto, new string[0], log);
            Assert.Equal(new object[] { new object[] { 7L } }, Registros("rei"));
            // Two login lines, one from the constructor and one from the reconnect, show that the
            // bridge logged in again on its own after the restart.
            Assert.Equal(2, log.ToString().Split(new[] { "Login: admin" }, StringSplitOptions.None).Length - 1);
        }

        [Fact]
        public void Dispose_CierraLaSesion()
        {
            app.Dispose();
            // Once the bridge is disposed, any further call fails with a COMException.
            Assert.Throws<COMException>(() => app.BuscarFechaServidor());
        }
    }
}
