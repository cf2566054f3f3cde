// Plain stand-in of the Kactus application server: the operations of IKNmRnociWCF for one session,
// on the SQLite in-memory database of the session's company.
using KNmRnociBD.ServiceReference;
using Microsoft.Data.Sqlite;

namespace KactusServer
{
    class Sesion : IKNmRnociWCF
    {
        readonly ServidorKactus servidor;
        SqliteConnection bd;

        public string Usuario { get; private set; }

        public Sesion(ServidorKactus servidor)
        {
            this.servidor = servidor;
            bd = servidor.Empresa("");
        }

        SqliteCommand Comando(string sql, params object[] parametros)
        {
            SqliteCommand comando = bd.CreateCommand();
            comando.CommandText = sql;
            for (int i = 0; i < parametros.Length; i++)
                comando.Parameters.AddWithValue("?" + (i + 1), parametros[i] ?? DBNull.Value);
            return comando;
        }

        // Filas como object[] de object[]; DBNull viaja como null.
        static object[] Filas(SqliteCommand comando, int maximo = -1)
        {
            List<object> filas = new List<object>();
            using (SqliteDataReader lector = comando.ExecuteReader())
                while ((maximo < 0 || filas.Count < maximo) && lector.Read())
                {
                    object[] fila = new object[lector.FieldCount];
                    lector.GetValues(fila);
                    filas.Add(fila.Select(v => v is DBNull ? null : v).ToArray());
                }
            return filas.ToArray();
        }

        static object[] PrimeraColumna(object[] filas)
        {
            return filas.Select(f => ((object[])f)[0]).ToArray();
        }

        public object AS_ApplyUpdates(string ProviderName, object Delta, int MaxErrors, out int ErrorCount, ref object OwnerData)
        {
            List<object> errores = new List<object>();
            foreach (object[] fila in (object[])Delta)
            {
                if (MaxErrors >= 0 && errores.Count > MaxErrors)
                    break;
                try
                {
                    Comando("INSERT INTO " + ProviderName + " VALUES (" + string.Join(", ", fila.Select((v, i) => "?" + (i + 1))) + ")", fila).ExecuteNonQuery();
                }
                catch (SqliteException e)
                {
                    errores.Add(e.Message);
                }
            }
            ErrorCount = errores.Count;
            return errores.Count == 0 ? null : errores.ToArray();
        }

        public object AS_GetRecords(string ProviderName, int Count, out int RecsOut, int Options, string CommandText, ref object[] Params, ref object OwnerData)
        {
            object[] filas = Filas(Comando(CommandText == "" ? "SELECT * FROM " + ProviderName : CommandText), Count);
            RecsOut = filas.Length;
            return filas;
        }

        public object AS_DataRequest(string ProviderName, object[] Data)
        {
            return Filas(Comando((string)Data[0], Data.Skip(1).ToArray()));
        }

        public object AS_GetProviderNames()
        {
            return string.Join(",", PrimeraColumna(Filas(Comando("SELECT name FROM sqlite_master WHERE type = 'table'"))));
        }

        public object AS_GetParams(string ProviderName, ref object OwnerData)
        {
            return PrimeraColumna(Filas(Comando("SELECT name FROM pragma_table_info(?1)", ProviderName)));
        }

        public object AS_RowRequest(string ProviderName, object Row, int RequestType, ref object OwnerData)
        {
            return Filas(Comando("SELECT * FROM " + ProviderName + " WHERE rowid = ?1", Row)).FirstOrDefault();
        }

        public void AS_Execute(string ProviderName, string CommandText, ref object Params, ref object OwnerData)
        {
            Params = Comando(CommandText, Params as object[] ?? new object[0]).ExecuteNonQuery();
        }

        public int ProgramLogin(object[] pDataIN, out object[] pDataOUT, out string pStError)
        {
            pDataOUT = null;
            pStError = "Usuario o clave no válidos";
            if (!Equals(pDataIN[0], servidor.Usuario) || !Equals(pDataIN[1], servidor.Clave))
                return 1;
            Usuario = servidor.Usuario;
            pDataOUT = new object[] { Usuario };
            pStError = "";
            return 0;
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

        public void ActualizarSalidas(string pStCodProg)
        {
            Comando("CREATE TABLE IF NOT EXISTS SALIDAS (PROGRAMA, USUARIO, FECHA)").ExecuteNonQuery();
            Comando("INSERT INTO SALIDAS VALUES (?1, ?2, ?3)", pStCodProg, Usuario, DateTime.Now).ExecuteNonQuery();
        }

        public void BuscarPathProgramaArreglo(object[] pArrPrograma, string pStParams, string pStTipUsua, string pStCodUsua, out object[] pDataOUT)
        {
            pDataOUT = pArrPrograma.Select(p => (object)Path.Combine(pStParams, (string)p)).ToArray();
        }

        public int GenerarRMT(object[] pDataIN)
        {
            return pDataIN.Length;
        }

        public void AsignaEmpresa(object[] pDataIN)
        {
            bd = servidor.Empresa((string)pDataIN[0]);
        }

        public int EjecutarSQL(object[] pDataIN, out object[] pDataOUT, out string pStError)
        {
            pDataOUT = null;
            pStError = "";
            try
            {
                pDataOUT = Filas(Comando((string)pDataIN[0], pDataIN.Skip(1).ToArray()));
                return 0;
            }
            catch (SqliteException e)
            {
                pStError = e.Message;
                return 1;
            }
        }
    }
}
