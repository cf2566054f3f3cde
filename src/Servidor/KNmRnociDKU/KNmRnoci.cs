/*
 * Exposes a COM object that forwards Midas IAppServer calls, plus login, SQL and utility
 * operations, to a session-based WCF service through the IKNmRnociWCF channel. On the way in it
 * turns COM variants into object arrays, and on the way out it turns most errors into a
 * COMException. Set_Appserver must run before any other call, because it creates the channel held
 * in com. ProgramLogin records its input so that InicializaServer can rebuild the channel from the
 * stored server and service names and log in again. Some methods use this to retry once after a
 * lost connection or timeout, while others report the inactivity message instead. Dispose closes
 * the channel, or aborts it when it is faulted.
 */
using System;
using System.Runtime.InteropServices;
using Midas;
using KNmRnociBD.ServiceReference;
using System.ServiceModel;
using System.Timers;
using KactusDiscovery;

namespace KNmRnociBD
{
    /// <summary>
    /// COM-visible contract for the operations beyond Midas.IAppServer; the fixed Guid keeps the
    /// interface identity stable for COM clients that bind to it.
    /// </summary>
    [ComVisible(true), Guid("6F32D548-C2FD-4647-93FA-5C8D40149BC8")]
    public interface IAppServerClient
    {
        /// <summary>
        /// Stores the endpoint names and replaces the WCF channel; it must be called before the
        /// other members.
        /// </summary>
        void Set_Appserver(String servidor, String servicio);

        /// <summary>
        /// Returns the service's login code, which InicializaServer treats as a failure when it is
        /// 1; p_data_in must be an object array.
        /// </summary>
        int ProgramLogin(object p_data_in, out object p_data_out, out string p_txtError);

        int Generic(object pDataIN, out object pDataOUT);

        DateTime BuscarFechaServidor();

        void ActualizarSalidas(string pStCodProg);

        void BuscarPathProgramaArreglo(Object pArrPrograma, String pStParams, String pStTipUsua, String pStCodUsua, out object pDataOUT);

        int GenerarRMT(object pDataIN);

        void AsignaEmpresa(object pDataIN);

        int EjecutarSQL(object pDataIN, out object pDataOUT, out string pStError);
    }

    /// <summary>
    /// With an AutoDual class interface, every public method, including the Midas.IAppServer
    /// members, can be reached from COM both by vtable and by IDispatch; late-bound clients create
    /// the object through the ProgId.
    /// </summary>
    [ComVisible(true), Guid("5711B93A-002F-4C69-8BC6-F174F67044DA"), ProgId("KNmRnociBD.KNmRnoci"), ClassInterface(ClassInterfaceType.AutoDual)]
    public class KNmRnoci : IAppServerClient, Midas.IAppServer, IDisposable
    {
        /// <summary>
        /// Text appended to the exception type name when a lost connection or timeout is reported
        /// instead of retried; it tells the user that the inactivity time was exceeded and to log
        /// in again.
        /// </summary>
        private string Message = "El tiempo de inactividad ha sido superado, por favor ingrese nuevamente";

        /// <summary>
        /// WCF channel proxy created by Set_Appserver and replaced on every reconnect; it is null
        /// until Set_Appserver runs.
        /// </summary>
        private IKNmRnociWCF com;

        /// <summary>
        /// Last login input given to ProgramLogin, replayed by InicializaServer when it reconnects.
        /// </summary>
        private object g_data_in;
        private object g_data_out;
        private string g_Txterror;

        /// <summary>
        /// Endpoint names kept by Set_Appserver so that InicializaServer can rebuild the channel.
        /// </summary>
        private string g_servidor;
        private string g_servicio;

        /// <summary>
        /// COM creates the object through this parameterless constructor, so no channel exists
        /// until Set_Appserver is called.
        /// </summary>
        public KNmRnoci()
        { }

        /// <summary>
        /// Rebuilds the channel and logs in again with the stored values, so it depends on an
        /// earlier Set_Appserver and ProgramLogin having filled them.
        /// </summary>
        private void InicializaServer()
        {
            Set_Appserver(g_servidor, g_servicio);
            int resultado = ProgramLogin(g_data_in, out g_data_out, out g_Txterror);
            // A login code of 1 is raised with the service's error text; a communication failure
            // or timeout inside ProgramLogin returns 0 and so passes here without an exception.
            if (resultado == 1)
            {
                throw new COMException(g_Txterror);
            }
        }

        /// <summary>
        /// Sends the client's delta to the service and returns its result; a lost connection or
        /// timeout leads to one reconnect and a single retry.
        /// </summary>
        public object AS_ApplyUpdates(string ProviderName, object Delta, int MaxErrors, out int ErrorCount, ref object OwnerData)
        {
            object result;
            try
            {

                result = com.AS_ApplyUpdates(ProviderName, Delta, MaxErrors, out ErrorCount, ref OwnerData);
                if (result == null)
                {
                    result = DBNull.Value;

                }
                return result;
            }
            catch (FaultException exc)
            {
                // Service faults are caught here before the CommunicationException handler,
                // because FaultException derives from CommunicationException; only the fault
                // message is passed on.
                throw new COMException(exc.Message);
            }
            catch (CommunicationException exc)
            {
                // Reconnects and repeats the call once; an exception from this retry is not caught
                // by the sibling handlers and leaves the method as thrown.
                InicializaServer();

                result = com.AS_ApplyUpdates(ProviderName, Delta, MaxErrors, out ErrorCount, ref OwnerData);
                if (result == null)
                {
                    result = DBNull.Value;

                }
                return result;
            }
            catch (TimeoutException exc)
            {
                InicializaServer();

                result = com.AS_ApplyUpdates(ProviderName, Delta, MaxErrors, out ErrorCount, ref OwnerData);
                if (result == null)
                {
                    result = DBNull.Value;

                }
                return result;
            }
            catch (Exception exc)
            {
                // Other errors carry the exception type name joined to the message, with no
                // separator.
                throw new COMException(exc.GetType().FullName + exc.Message);
            }
        }

        /// <summary>
        /// Normalises the COM arguments before calling the service: a null CommandText becomes
        /// empty, and Params always becomes an object array.
        /// </summary>
        public object AS_GetRecords(string ProviderName, int Count, out int RecsOut, int Options, string CommandText, ref object Params, ref object OwnerData)
        {
            Object[] arrParams;
            Object resultado;

            if (CommandText == null)
                CommandText = "";
            if (Params is System.DBNull)
                Params = "";
            // DBNull was turned into "" above and is wrapped here, so DBNull yields {""} and a
            // scalar such as 5 yields {5}; an existing array is passed unchanged.
            if (Params is Object[])
                arrParams = (Object[])Params;
            else
            {
                arrParams = new Object[1];
                arrParams[0] = Params;
            }

            try
            {
                resultado = com.AS_GetRecords(ProviderName, Count, out RecsOut, Options, CommandText, ref arrParams, ref OwnerData);
                // On success the caller's Params is replaced by an empty string; values the
                // service writes back into arrParams are not copied to it.
                Params = "";
                return resultado;
            }
            catch (FaultException exc)
            {
                throw new COMException(exc.Message);
            }
            catch (CommunicationException exc)
            {
                InicializaServer();

                resultado = com.AS_GetRecords(ProviderName, Count, out RecsOut, Options, CommandText, ref arrParams, ref OwnerData);
                Params = "";
                return resultado;
            }
            catch (TimeoutException exc)
            {
                InicializaServer();

                resultado = com.AS_GetRecords(ProviderName, Count, out RecsOut, Options, CommandText, ref arrParams, ref OwnerData);
                Params = "";
                return resultado;
            }
            catch(Exception exc){
                throw new COMException(exc.GetType().FullName + exc.Message);
            }
        }

        /// <summary>
        /// DBNull becomes a one-element array holding an empty string; any other value must already
        /// be an object array, and because the cast sits outside the try, a wrong type escapes as
        /// InvalidCastException.
        /// </summary>
        public object AS_DataRequest(string ProviderName, object Data)
        {
            object[] arrData;

            if (Data is System.DBNull)
            {
                arrData = new object[1];
                arrData[0] = "";
            }
            else
                arrData = (object[])Data;

            try
            {
                return com.AS_DataRequest(ProviderName, arrData);
            }
            catch (FaultException exc)
            {
                throw new COMException(exc.Message);
            }
            catch (CommunicationException exc)
            {
                // Only a lost connection is retried; a timeout is reported with the inactivity
                // message.
                InicializaServer();

                return com.AS_DataRequest(ProviderName, arrData);
            }
            catch (TimeoutException exc)
            {
                throw new COMException(exc.GetType().FullName + Message);
            }
            catch (Exception exc)
            {
                throw new COMException(exc.GetType().FullName + exc.Message);
            }
        }

        /// <summary>
        /// Returns the provider names exposed by the service, with one retry after a lost
        /// connection.
        /// </summary>
        public object AS_GetProviderNames()
        {
            try
            {
                return com.AS_GetProviderNames();
            }
            catch (FaultException exc)
            {
                throw new COMException(exc.Message);
            }
            catch (CommunicationException exc)
            {
                InicializaServer();

                return com.AS_GetProviderNames();
            }
            catch (TimeoutException exc)
            {
                throw new COMException(exc.GetType().FullName + Message);
            }
            catch (Exception exc)
            {
                throw new COMException(exc.GetType().FullName + exc.Message);
            }
        }

        /// <summary>
        /// Fetches provider parameters, retrying once after a lost connection; OwnerData flows both
        /// ways.
        /// </summary>
        public object AS_GetParams(string ProviderName, ref object OwnerData)
        {
            try
            {
                return com.AS_GetParams(ProviderName, ref OwnerData);
            }
            catch (FaultException exc)
            {
                throw new COMException(exc.Message);
            }
            catch (CommunicationException exc)
            {
                InicializaServer();

                return com.AS_GetParams(ProviderName, ref OwnerData);
            }
            catch (TimeoutException exc)
            {
                throw new COMException(exc.GetType().FullName + Message);
            }
            catch (Exception exc)
            {
                throw new COMException(exc.GetType().FullName + exc.Message);
            }
        }

        /// <summary>
        /// Passes a row request to the service, with the same single retry after a lost connection.
        /// </summary>
        public object AS_RowRequest(string ProviderName, object Row, int RequestType, ref object OwnerData)
        {
            try
            {
                return com.AS_RowRequest(ProviderName, Row, RequestType, ref OwnerData);
            }
            catch (FaultException exc)
            {
                throw new COMException(exc.Message);
            }
            catch (CommunicationException exc)
            {
                InicializaServer();

                return com.AS_RowRequest(ProviderName, Row, RequestType, ref OwnerData);
            }
            catch (TimeoutException exc)
            {
                throw new COMException(exc.GetType().FullName + Message);
            }
            catch (Exception exc)
            {
                throw new COMException(exc.GetType().FullName + exc.Message);
            }
        }

        /// <summary>
        /// Unlike the other IAppServer members, a lost connection here is not retried but reported
        /// with its own message.
        /// </summary>
        public void AS_Execute(String ProviderName, String CommandText, ref object Params, ref object OwnerData)
        {
            try
            {
                com.AS_Execute(ProviderName, CommandText, ref Params, ref OwnerData);
            }
            catch (FaultException exc)
            {
                throw new COMException(exc.Message);
            }
            catch (CommunicationException exc)
            {
                throw new COMException(exc.Message);
            }
            catch (TimeoutException exc)
            {
                throw new COMException(exc.GetType().FullName + Message);
            }
            catch (Exception exc)
            {
                throw new COMException(exc.GetType().FullName + exc.Message);
            }
        }

        /// <summary>
        /// Logs in on the service, first storing p_data_in in g_data_in so that InicializaServer
        /// can repeat the login after a reconnect.
        /// </summary>
        public int ProgramLogin(object p_data_in, out object p_data_out, out string p_txtError)
        {

            try
            {
                g_data_in = p_data_in;

                object[] data_in = (object[])p_data_in;
                object[] arrData_out;

                int resultado = com.ProgramLogin(data_in, out arrData_out, out p_txtError);

                p_data_out = arrData_out;

                return resultado;
            }
            catch (FaultException exc)
            {
                throw new COMException(exc.Message);
            }
            catch (CommunicationException exc)
            {
                // A lost connection or timeout does not throw: the caller gets 0, a boxed 0 as
                // output data and the exception text.
                p_data_out = 0;
                p_txtError = exc.Message;
                return 0;
            }
            catch (TimeoutException exc)
            {
                p_data_out = 0;
                p_txtError = exc.Message;
                return 0;
            }
            catch(Exception exc){
                throw new COMException(exc.Message);
            }
        }

        public int Generic(object pDataIN, out object pDataOUT)
        {
            object[] arrData_in;
            // DBNull becomes {""}; any other value must be an object array, and the cast runs
            // outside the try.
            if (pDataIN is System.DBNull)
            {
                arrData_in = new object[1];
                arrData_in[0] = "";
            }
            else
                arrData_in = (object[])pDataIN;
            

            try
            {
                object[] arrData_out;

                int resultado = com.Generic(arrData_in, out arrData_out);

                pDataOUT = arrData_out;

                return resultado;
            }
            catch (FaultException exc)
            {
                throw new COMException(exc.Message);
            }
            catch (CommunicationException exc)
            {
                // No reconnect happens here; both a lost connection and a timeout report the
                // inactivity message.
                throw new COMException(exc.GetType().FullName + Message);
            }
            catch (TimeoutException exc)
            {
                throw new COMException(exc.GetType().FullName + Message);
            }
            catch (Exception exc)
            {
                throw new COMException(exc.GetType().FullName + exc.Message);
            }
        }

        /// <summary>
        /// Returns the service's current date and time; failures are reported and never retried,
        /// with two spaces between the type name and the message.
        /// </summary>
        public System.DateTime BuscarFechaServidor()
        {

            try
            {
                return com.BuscarFechaServidor();
            }
            catch (FaultException exc)
            {
                throw new COMException(exc.Message);
            }
            catch (CommunicationException exc)
            {
                throw new COMException(exc.GetType().FullName + "  " + Message);
            }
            catch (TimeoutException exc)
            {
                throw new COMException(exc.GetType().FullName + "  " + Message);
            }
            catch (Exception exc)
            {
                throw new COMException(exc.GetType().FullName + "  " + exc.Message);
            }
        }

        /// <summary>
        /// Forwards the program code to the service; failures are reported, not retried.
        /// </summary>
        public void ActualizarSalidas(string pStCodProg)
        {
            try
            {
                com.ActualizarSalidas(pStCodProg);
            }
            catch (FaultException exc)
            {
                throw new COMException(exc.Message);
            }
            catch (CommunicationException exc)
            {
                throw new COMException(exc.GetType().FullName + "  " + Message);
            }
            catch (TimeoutException exc)
            {
                throw new COMException(exc.GetType().FullName + "  " + Message);
            }
            catch (Exception exc)
            {
                throw new COMException(exc.GetType().FullName + "  " + exc.Message);
            }
        }

        public void BuscarPathProgramaArreglo(Object pArrPrograma, String pStParams, String pStTipUsua, String pStCodUsua, out object pDataOUT)
        {
            try
            {
                object[] arrData_out;
                // The cast sits inside the try, so a non-array argument is reported as a
                // COMException that carries InvalidCastException's type name.
                Object[] arrPrograma = (object[])pArrPrograma;

                com.BuscarPathProgramaArreglo(arrPrograma, pStParams, pStTipUsua, pStCodUsua, out arrData_out);

                pDataOUT = arrData_out;
            }
            catch (FaultException exc)
            {
                throw new COMException(exc.Message);
            }
            catch (CommunicationException exc)
            {
                throw new COMException(exc.GetType().FullName + "  " + Message);
            }
            catch (TimeoutException exc)
            {
                throw new COMException(exc.GetType().FullName + "  " + Message);
            }
            catch (Exception exc)
            {
                throw new COMException(exc.GetType().FullName + "  " + exc.Message);
            }
        }

        public int GenerarRMT(object pDataIN)
        {
            try
            {

                // The input must be an object array; the service's integer result is returned as
                // is.
                object[] data_in = (object[])pDataIN;

                return com.GenerarRMT(data_in);
            }
            catch (FaultException exc)
            {
                throw new COMException(exc.Message);
            }
            catch (CommunicationException exc)
            {
                throw new COMException(exc.GetType().FullName + "  " + Message);
            }
            catch (TimeoutException exc)
            {
                throw new COMException(exc.GetType().FullName + "  " + Message);
            }
            catch (Exception exc)
            {
                throw new COMException(exc.GetType().FullName + "  " + exc.Message);
            }
        }

        public void AsignaEmpresa(object pDataIN)
        {
            try
            {

                // The input must be an object array; nothing is returned, and failures are
                // reported, not retried.
                object[] data_in = (object[])pDataIN;

                com.AsignaEmpresa(data_in);
            }
            catch (FaultException exc)
            {
                throw new COMException(exc.Message);
            }
            catch (CommunicationException exc)
            {
                throw new COMException(exc.GetType().FullName + "  " + Message);
            }
            catch (TimeoutException exc)
            {
                throw new COMException(exc.GetType().FullName + "  " + Message);
            }
            catch (Exception exc)
            {
                throw new COMException(exc.GetType().FullName + "  " + exc.Message);
            }
        }

        /// <summary>
        /// Runs a request on the service; the input cast is inside the try, and a lost connection
        /// or timeout leads to one reconnect and a retry.
        /// </summary>
        public int EjecutarSQL(object pDataIN, out object pDataOUT, out string pStError)
        {

            object[] arrData_out;

            object[] arrData_in;

            int resultado;


            try
            {

                arrData_in = (object[])pDataIN;
                resultado = com.EjecutarSQL(arrData_in, out arrData_out, out pStError);
                pDataOUT = arrData_out;
                return resultado;
            }
            catch (FaultException exc)
            {
                throw new COMException(exc.Message);
            }
            catch (CommunicationException exc)
            {
                InicializaServer();

                // The cast is repeated because definite assignment gives no guarantee that
                // arrData_in was set before the exception.
                arrData_in = (object[])pDataIN;
                resultado = com.EjecutarSQL(arrData_in, out arrData_out, out pStError);
                pDataOUT = arrData_out;
                return resultado;
            }
            catch (TimeoutException exc)
            {
                InicializaServer();

                arrData_in = (object[])pDataIN;
                resultado = com.EjecutarSQL(arrData_in, out arrData_out, out pStError);
                pDataOUT = arrData_out;
                return resultado;
            }
            catch (Exception exc)
            {
                throw new COMException(exc.GetType().FullName + "  " + exc.Message);
            }
        }

        /// <summary>
        /// Saves the endpoint for later reconnects, discards any existing channel and opens a new
        /// one through ServiceWrapper.
        /// </summary>
        public void Set_Appserver(string servidor, string servicio)
        {
            this.g_servidor = servidor;
            this.g_servicio = servicio;

            if (com != null)
                ((IClientChannel)com).Abort();
            com = new ServiceWrapper<IKNmRnociWCF>(servidor, servicio).Channel;
        }

        void OnChannelFaulted(object sender, EventArgs e)
        {
        }

        public void Dispose()
        {
            //cierre o puesta en libertad de recursos de canal
            if (com != null)
            {
                IClientChannel canal = (IClientChannel)com;
                // Close throws on a faulted channel, so a faulted one is aborted instead.
                if (canal.State == CommunicationState.Faulted)
                {
                    canal.Abort();
                }
                else
                {
                    canal.Close();
                }

            }

        }

    }
}
