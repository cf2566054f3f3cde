/*
 * Exercises each KNmRnoci operation end to end against ServidorKactus, which the Servidor fixture
 * starts once for the class on a free loopback port with user admin, password clave and 60 idle
 * seconds. Tests that need data use a company name of their own, because the server shares one
 * in-memory SQLite database per name among all sessions. SQLite integers arrive as long and NULL
 * as null.
 */
using System.Net;
using System.Net.Sockets;
using KactusServer;
using Xunit;

namespace KNmRnociBD.Tests
{
    // The stand-in server, started in-process on a free loopback port.
    public class Servidor
    {
        /// <summary>
        /// Port 0 lets Iniciar bind any free loopback port and return the one it got.
        /// </summary>
        public readonly int Puerto = ServidorKactus.Iniciar(0, "admin", "clave", 60);

        public KNmRnoci Conectar()
        {
            return Conectar(Puerto);
        }

        public static KNmRnoci Conectar(int puerto)
        {
            KNmRnoci cliente = new KNmRnoci();
            // The server reads the service name in the preamble and ignores it, and localhost is
            // the name its TLS certificate is made for.
            cliente.Set_Appserver("localhost:" + puerto, "KNmRnoci");
            // Asserting 0 here means every client from Conectar is logged in, and the server
            // refuses any other operation on a session that has not done ProgramLogin.
            Assert.Equal(0, cliente.ProgramLogin(new object[] { "admin", "clave" }, out object datos, out string error));
            return cliente;
        }
    }

    // Each operation, through KNmRnoci against the stand-in server.
    public class OperacionesTests : IClassFixture<Servidor>
    {
        readonly Servidor servidor;

        public OperacionesTests(Servidor servidor)
        {
            this.servidor = servidor;
        }

        /// <summary>
        /// Creates the table with rows (1, 'uno') and (2, 'dos'). There is no IF NOT EXISTS, so
        /// each company name can go through ConTabla only once per server, or the assert fails.
        /// </summary>
        KNmRnoci ConTabla(string empresa, string tabla)
        {
            KNmRnoci cliente = servidor.Conectar();
            cliente.AsignaEmpresa(new object[] { empresa });
            Assert.Equal(0, cliente.EjecutarSQL(new object[] { "CREATE TABLE " + tabla + " (A INTEGER NOT NULL, B TEXT); INSERT INTO " + tabla + " VALUES (1, 'uno'), (2, 'dos')" }, out object filas, out string error));
            return cliente;
        }

        [Fact]
        public void ProgramLogin_ConectaYRechaza()
        {
            // Takes a free port and releases it at once, so nothing listens there when the client
            // tries it.
            TcpListener libre = new TcpListener(IPAddress.Loopback, 0);
            libre.Start();
            int puertoLibre = ((IPEndPoint)libre.LocalEndpoint).Port;
            libre.Stop();
            KNmRnoci cliente = new KNmRnoci();
            cliente.Set_Appserver("localhost:" + puertoLibre, "KNmRnoci");
            // On that port the test expects ProgramLogin to return 0 but report the failure in
            // error. The same client must then log in on the live server.
            Assert.Equal(0, cliente.ProgramLogin(new object[] { "admin", "clave" }, out object datos, out string error));
            Assert.False(string.IsNullOrEmpty(error));

            cliente.Set_Appserver("localhost:" + servidor.Puerto, "KNmRnoci");
            Assert.Equal(1, cliente.ProgramLogin(new object[] { "admin", "otra" }, out datos, out error));
            Assert.Equal("Usuario o clave no válidos", error);
            Assert.Equal(0, cliente.ProgramLogin(new object[] { "admin", "clave" }, out datos, out error));
            Assert.Equal(new object[] { "admin" }, datos);
        }

        [Fact]
        public void AS_GetRecords_LeeFilas()
        {
            KNmRnoci cliente = ConTabla("E2", "T");
            object parametros = DBNull.Value, dueno = null;
            // CommandText is null, yet the expected rows are those of SELECT * FROM T, which the
            // server runs only when it receives an empty string.
            object[] filas = (object[])cliente.AS_GetRecords("T", -1, out int cuantas, 0, null, ref parametros, ref dueno);
            Assert.Equal(2, cuantas);
            Assert.Equal(new object[] { 2L, "dos" }, filas[1]);
            Assert.Equal("", parametros);
            // Count 1 stops Filas after one row, and ORDER BY A DESC makes that row (2, 'dos').
            filas = (object[])cliente.AS_GetRecords("T", 1, out cuantas, 0, "SELECT B FROM T ORDER BY A DESC", ref parametros, ref dueno);
            Assert.Equal(new object[] { new object[] { "dos" } }, filas);
        }

        [Fact]
        public void AS_ApplyUpdates_CuentaErrores()
        {
            KNmRnoci cliente = ConTabla("E3", "T");
            object dueno = null;
            // B may be NULL, so both rows go in. With no errors the server returns null, which the
            // test expects back as DBNull.Value.
            Assert.Equal(DBNull.Value, cliente.AS_ApplyUpdates("T", new object[] { new object[] { 3, "tres" }, new object[] { 4, null } }, -1, out int errores, ref dueno));
            Assert.Equal(0, errores);
            // With MaxErrors 0, the first row fails NOT NULL and makes one error. Before the
            // second row the count 1 is above 0, so the loop stops and row 5 is never tried; 2 + 2
            // rows give the 4 below.
            object[] mensajes = (object[])cliente.AS_ApplyUpdates("T", new object[] { new object[] { null, "a" }, new object[] { null, "b" }, new object[] { 5, "c" } }, 0, out errores, ref dueno);
            Assert.Equal(1, errores);
            Assert.Contains("NOT NULL", (string)mensajes[0]);
            Assert.Equal(0, cliente.EjecutarSQL(new object[] { "SELECT A FROM T" }, out object filas, out string error));
            Assert.Equal(4, ((object[])filas).Length);
        }

        [Fact]
        public void AS_GetProviderNames_YAS_GetParams()
        {
            KNmRnoci cliente = ConTabla("E4", "T");
            cliente.EjecutarSQL(new object[] { "CREATE TABLE U (C)" }, out object filas, out string error);
            object dueno = null;
            Assert.Equal("T,U", cliente.AS_GetProviderNames());
            Assert.Equal(new object[] { "A", "B" }, cliente.AS_GetParams("T", ref dueno));
        }

        [Fact]
        public void AS_RowRequest_YAS_DataRequest()
        {
            KNmRnoci cliente = ConTabla("E5", "T");
            object dueno = null;
            // Row 2 is used as a rowid; the rows were inserted in order and got rowids 1 and 2, so
            // rowid 2 is (2, 'dos').
            Assert.Equal(new object[] { 2L, "dos" }, cliente.AS_RowRequest("T", 2, 0, ref dueno));
            Assert.Equal(new object[] { new object[] { "uno" } }, cliente.AS_DataRequest("T", new object[] { "SELECT B FROM T WHERE A = ?1", 1 }));
            Assert.Empty((object[])cliente.AS_DataRequest("T", DBNull.Value));
        }

        [Fact]
        public void AS_Execute_DevuelveFilasCambiadas()
        {
            KNmRnoci cliente = ConTabla("E6", "T");
            object parametros = new object[] { "x" }, dueno = "d";
            cliente.AS_Execute("T", "UPDATE T SET B = ?1", ref parametros, ref dueno);
            // ExecuteNonQuery's count of changed rows, 2 here, comes back in Params, while
            // OwnerData returns as it went.
            Assert.Equal(2, parametros);
            Assert.Equal("d", dueno);
        }

        [Fact]
        public void Generic_DevuelveLosDatos()
        {
            KNmRnoci cliente = servidor.Conectar();
            Assert.Equal(2, cliente.Generic(new object[] { "a", 7 }, out object salida));
            Assert.Equal(new object[] { "a", 7 }, salida);
            // A count of 1 and an echo of { "" } mean DBNull.Value reaches the server as a
            // one-element array holding an empty string.
            Assert.Equal(1, cliente.Generic(DBNull.Value, out salida));
            Assert.Equal(new object[] { "" }, salida);
        }

        [Fact]
        public void BuscarFechaServidor_DaLaHora()
        {
            Assert.InRange(servidor.Conectar().BuscarFechaServidor(), DateTime.Now.AddMinutes(-1), DateTime.Now.AddMinutes(1));
        }

        [Fact]
        public void ActualizarSalidas_RegistraLaSalida()
        {
            KNmRnoci cliente = servidor.Conectar();
            cliente.AsignaEmpresa(new object[] { "E9" });
            cliente.ActualizarSalidas("PROG1");
            cliente.ActualizarSalidas("PROG2");
            cliente.EjecutarSQL(new object[] { "SELECT PROGRAMA, USUARIO FROM SALIDAS" }, out object filas, out string error);
            Assert.Equal(new object[] { new object[] { "PROG1", "admin" }, new object[] { "PROG2", "admin" } }, filas);
        }

        [Fact]
        public void BuscarPathProgramaArreglo_UnaRutaPorPrograma()
        {
            // Path.Combine joins with the platform's directory separator, so these expected paths
            // assume '/'.
            servidor.Conectar().BuscarPathProgramaArreglo(new object[] { "NMA", "NMB" }, "/kactus", "A", "admin", out object rutas);
            Assert.Equal(new object[] { "/kactus/NMA", "/kactus/NMB" }, rutas);
        }

        [Fact]
        public void GenerarRMT_CuentaLosDatos()
        {
            Assert.Equal(3, servidor.Conectar().GenerarRMT(new object[] { 1, "b", 3.5 }));
        }

        [Fact]
        public void AsignaEmpresa_CambiaLaBase()
        {
            KNmRnoci cliente = ConTabla("E12", "T");
            // E12b is a new, empty database, so the name list is empty. E12 still has T because
            // the server keeps each company's database for its whole life.
            cliente.AsignaEmpresa(new object[] { "E12b" });
            Assert.Equal("", cliente.AS_GetProviderNames());
            cliente.AsignaEmpresa(new object[] { "E12" });
            Assert.Equal("T", cliente.AS_GetProviderNames());
        }

        [Fact]
        public void EjecutarSQL_FilasOError()
        {
            KNmRnoci cliente = ConTabla("E13", "T");
            Assert.Equal(0, cliente.EjecutarSQL(new object[] { "SELECT B FROM T WHERE A > ?1", 1 }, out object filas, out string error));
            Assert.Equal(new object[] { new object[] { "dos" } }, filas);
            Assert.Equal(1, cliente.EjecutarSQL(new object[] { "SELEC B FROM T" }, out filas, out error));
            Assert.Contains("syntax error", error);
        }
    }
}
