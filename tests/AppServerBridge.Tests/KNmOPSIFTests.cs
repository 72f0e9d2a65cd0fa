using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.ServiceModel;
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
        readonly KNmOPSIF app = new KNmOPSIF();

        public KNmOPSIFTests()
        {
            TcpListener l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            puerto = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            host = KactusServer.Servidor.Iniciar(puerto, new[] { "admin=secreto" }, log);
            app.Set_Appserver("127.0.0.1", puerto.ToString());
        }

        public void Dispose()
        {
            app.Dispose();
            host.Close();
        }

        int Login(string clave, out object datos, out string error)
        {
            return app.ProgramLogin(new object[] { "admin", clave }, out datos, out error);
        }

        [Fact]
        public void ProgramLogin_AceptaUsuarioValidoYRechazaClaveErrada()
        {
            object datos;
            string error;
            Assert.Equal(1, Login("x", out datos, out error));
            Assert.Equal("Usuario o clave incorrectos", error);
            Assert.Equal(0, Login("secreto", out datos, out error));
            Assert.Equal(new object[] { "admin" }, datos);
        }

        [Fact]
        public void ErrorDelServidor_LlegaComoCOMExceptionConSuTexto()
        {
            object datos, parametros = DBNull.Value, owner = null;
            string error;
            int recs;
            Login("secreto", out datos, out error);
            COMException e = Assert.Throws<COMException>(() => app.AS_GetRecords("no_existe", -1, out recs, 0, null, ref parametros, ref owner));
            Assert.Contains("no such table: no_existe", e.Message);
        }
    }
}
