// The desktop client's part: it creates KNmRnociBD.KNmRnoci in place of its old Midas server.
// dotnet run --project examples/Cliente -- HOST:PORT SERVICE USER PASSWORD
using KNmRnociBD;

// Drives one KNmRnoci through a whole session against the server named on the command line: login,
// company DEMO, table creation, a two-row insert, a read-back and the server date. Every later
// call depends on the Set_Appserver and ProgramLogin done first.
KNmRnoci servidor = new KNmRnoci();
servidor.Set_Appserver(args[0], args[1]);
servidor.ProgramLogin(new object[] { args[2], args[3] }, out object datos, out string error);
// Failure is judged by the error text, not the return value, because a login that cannot reach the
// server can still return 0 with a message.
if (!string.IsNullOrEmpty(error))
{
    Console.WriteLine("No se pudo ingresar: " + error);
    return;
}
servidor.AsignaEmpresa(new object[] { "DEMO" });
if (servidor.EjecutarSQL(new object[] { "CREATE TABLE IF NOT EXISTS EMPLEADOS (CODIGO INTEGER, NOMBRE TEXT)" }, out object filas, out error) != 0)
{
    Console.WriteLine("No se pudo crear la tabla: " + error);
    return;
}
object dueno = null, parametros = DBNull.Value;
object fallas = servidor.AS_ApplyUpdates("EMPLEADOS", new object[] { new object[] { 1, "Ana" }, new object[] { 2, "Luis" } }, -1, out int errores, ref dueno);
if (errores > 0)
    Console.WriteLine("Filas no guardadas: " + errores + ": " + string.Join("; ", (object[])fallas));
object[] registros = (object[])servidor.AS_GetRecords("EMPLEADOS", -1, out int cuantos, 0, null, ref parametros, ref dueno);
Console.WriteLine("Fecha del servidor: " + servidor.BuscarFechaServidor());
foreach (object[] fila in registros)
    Console.WriteLine(string.Join(" | ", fila));
servidor.Dispose();
