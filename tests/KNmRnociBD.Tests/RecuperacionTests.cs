/*
 * Checks KNmRnoci after the server drops an idle session, after a server fault, and after Dispose.
 * The class runs its own ServidorKactus with 2 idle seconds, shared by all tests through a static
 * field. Each 3-second sleep outlasts that limit, so the server resets the connection.
 */
using System.Runtime.InteropServices;
using KactusServer;
using Xunit;

namespace KNmRnociBD.Tests
{
    // Lost sessions, server faults and Dispose.
    public class RecuperacionTests
    {
        static readonly int Puerto = ServidorKactus.Iniciar(0, "admin", "clave", 2);

        [Fact]
        public void SesionPerdida_ReintentaOAvisa()
        {
            KNmRnoci cliente = Servidor.Conectar(Puerto);
            cliente.EjecutarSQL(new object[] { "CREATE TABLE R (A); INSERT INTO R VALUES (1)" }, out object filas, out string error);
            object parametros = DBNull.Value, dueno = null;
            Thread.Sleep(3000);
            // After the first drop the call is expected to succeed. R is still there because the
            // company database belongs to the server, not to the session.
            Assert.Equal(new object[] { new object[] { 1L } }, cliente.AS_GetRecords("R", -1, out int cuantas, 0, null, ref parametros, ref dueno));
            Thread.Sleep(3000);
            COMException excepcion = Assert.Throws<COMException>(() => cliente.Generic(new object[] { 1 }, out object salida));
            Assert.Contains("El tiempo de inactividad ha sido superado", excepcion.Message);
            Assert.Equal(0, cliente.ProgramLogin(new object[] { "admin", "clave" }, out object datos, out error));
            Assert.False(string.IsNullOrEmpty(error));

            cliente = Servidor.Conectar(Puerto);
            cliente.ProgramLogin(new object[] { "admin", "otra" }, out datos, out error);
            Thread.Sleep(3000);
            Assert.Equal("Usuario o clave no válidos", Assert.Throws<COMException>(() => cliente.AS_GetProviderNames()).Message);
        }

        [Fact]
        public void FaltaDelServidor_EsCOMException()
        {
            KNmRnoci cliente = new KNmRnoci();
            cliente.Set_Appserver("localhost:" + Puerto, "KNmRnoci");
            // Without ProgramLogin the server answers with a fault whose reason begins with this
            // text.
            Assert.StartsWith("Sesión no iniciada", Assert.Throws<COMException>(() => cliente.GenerarRMT(new object[] { 1 })).Message);
            cliente = Servidor.Conectar(Puerto);
            object parametros = null, dueno = null;
            // Sesion lets the SqliteException escape, and the server unwraps it from Invoke's
            // TargetInvocationException and sends its message as the reason.
            Assert.Equal("SQLite Error 1: 'no such table: NADA'.", Assert.Throws<COMException>(() => cliente.AS_Execute("NADA", "DELETE FROM NADA", ref parametros, ref dueno)).Message);
        }

        [Fact]
        public void Dispose_CierraOAbortaElCanal()
        {
            new KNmRnoci().Dispose();
            KNmRnoci cliente = Servidor.Conectar(Puerto);
            cliente.Dispose();
            Assert.Contains("ObjectDisposedException", Assert.Throws<COMException>(() => cliente.GenerarRMT(new object[] { 1 })).Message);
            cliente = Servidor.Conectar(Puerto);
            Thread.Sleep(3000);
            // After the idle drop, the call on the still-open client is expected to fail.
            Assert.Throws<COMException>(() => cliente.GenerarRMT(new object[] { 1 }));
            cliente.Dispose();
        }
    }
}
