/*
 * Exposes to COM clients a set of app-server calls and forwards each one to a WCF channel of type
 * ServiceReference.IAppServerWcfService. It converts COM variants such as DBNull or single values
 * into the object arrays the service expects, and rethrows WCF faults and other exceptions as
 * COMException. Set_Appserver must run before any other call because it creates the channel;
 * ProgramLogin then records its login input in shared fields. On CommunicationException, and for
 * some methods TimeoutException, a method calls InicializaServer to rebuild the channel from the
 * stored host and port, replays the login, and repeats the call once. Dispose closes the channel
 * or aborts it, depending on its state.
 */
using System;
using System.Runtime.InteropServices;

namespace KNmTopemBD
{
    /// <summary>
    /// AutoDual exposes every public method of the class through a dual interface, for both
    /// late-bound and early-bound COM clients. The fixed Guid and ProgId let clients create the
    /// object by name or class id.
    /// </summary>
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.AutoDual)]
    [Guid("3EDF6C70-1FFA-48DA-A6E3-8561540873CF")]
    [ProgId("KNmTopemBD.KNmTopem")]
    public class KNmTopem : IKNmTopem, Midas.IAppServer, IDisposable
    {
        /// <summary>
        /// Appended to the exception type name when a timeout or communication failure is reported
        /// instead of retried. The Spanish text tells the user the idle time was exceeded and asks
        /// them to log in again.
        /// </summary>
        string Message = "El tiempo de inactividad ha sido superado, por favor ingrese nuevamente";

        /// <summary>
        /// Current WCF channel. It is null until Set_Appserver runs, and it is cast to
        /// IClientChannel for Abort, Close and State checks.
        /// </summary>
        ServiceReference.IAppServerWcfService com;
        /// <summary>
        /// Last input passed to ProgramLogin, kept so InicializaServer can replay the same login on
        /// a new channel.
        /// </summary>
        object g_data_in;
        /// <summary>
        /// Login output and error text from the replayed login in InicializaServer. The error text
        /// becomes the COMException message when that login fails.
        /// </summary>
        object g_data_out;
        string g_Txterror;
        /// <summary>
        /// Host and port values from the last Set_Appserver call, reused by InicializaServer to
        /// build a fresh channel.
        /// </summary>
        string g_host;
        string g_port;

        #region Midas.AppServer Members

        /// <summary>
        /// Replaces the channel and repeats the stored login. ProgramLogin returns 1 when it
        /// catches a communication or timeout error, so a reconnect that cannot reach the server
        /// ends here as a COMException carrying that error's message.
        /// </summary>
        private void InicializaServer()
        {
            Set_Appserver(g_host, g_port);
            if (ProgramLogin(g_data_in, out g_data_out, out g_Txterror) == 1)
            {
                throw new COMException(g_Txterror);
            }
        }

        /// <summary>
        /// A null result from the service is returned as DBNull.Value, which COM interop marshals
        /// as a null variant rather than an empty object. Communication and timeout failures
        /// reconnect and repeat the call once.
        /// </summary>
        public object AS_ApplyUpdates(string ProviderName, object Delta, int MaxErrors, out int ErrorCount, ref object OwnerData)
        {
            try
            {
                object res = com.AS_ApplyUpdates(ProviderName, Delta, MaxErrors, out ErrorCount, ref OwnerData);
                if (res == null)
                    return DBNull.Value;
                else 
                    return res;
            }
            catch (System.ServiceModel.FaultException ex)
            {
                // A FaultException already carries the server-side error text, so only its message
                // is passed on, without the type name.
                throw new COMException(ex.Message);
            }
            catch (System.ServiceModel.CommunicationException)
            {
                // The repeated call sits outside any try, so a second failure reaches the caller
                // as the raw .NET exception.
                InicializaServer();
                object res = com.AS_ApplyUpdates(ProviderName, Delta, MaxErrors, out ErrorCount, ref OwnerData);
                if (res == null)
                    return DBNull.Value;
                else 
                    return res;
            }
            catch (TimeoutException)
            {
                InicializaServer();
                object res = com.AS_ApplyUpdates(ProviderName, Delta, MaxErrors, out ErrorCount, ref OwnerData);
                if (res == null)
                    return DBNull.Value;
                else 
                    return res;
            }
            catch (Exception ex)
            {
                // The type name and message are joined with no separator, e.g.
                // "System.InvalidCastException" followed directly by the message text.
                throw new COMException(ex.GetType().FullName + ex.Message);
            }
        }

        /// <summary>
        /// Normalises COM input before the call: a null CommandText becomes "", and DBNull Params
        /// becomes "", which is then wrapped as a one-element array.
        /// </summary>
        public object AS_GetRecords(string ProviderName, int Count, out int RecsOut, int Options, string CommandText, ref object Params, ref object OwnerData)
        {

            if (CommandText == null)
                CommandText = "";
            if (Params is System.DBNull)
                Params = "";

     
            object[] prms;

            // For example, an object[] of two values is passed through as is, while DBNull ends up
            // as { "" } and a single integer 5 as { 5 }.
            if ((Params is System.Object[]) && !(Params is System.DBNull))
            {
                prms = (object[])Params;
            }
            else
            {
                prms = new object[1];
                prms[0] = Params;
            }
            try
            {
                object res = com.AS_GetRecords(ProviderName, Count, out RecsOut, Options, CommandText, ref prms, ref OwnerData);
                // Params is reset to "" on return, so any values the service writes back into prms
                // are not passed back to the caller.
                Params = "";
                return res;
            }
            catch (System.ServiceModel.FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (System.ServiceModel.CommunicationException)
            {
                // Reconnects and repeats the request with the same prms array and OwnerData that
                // the failed attempt used.
                InicializaServer();
                object res = com.AS_GetRecords(ProviderName, Count, out RecsOut, Options, CommandText, ref prms, ref OwnerData);
                Params = "";
                return res;
            }
            catch (TimeoutException)
            {
                InicializaServer();
                object res = com.AS_GetRecords(ProviderName, Count, out RecsOut, Options, CommandText, ref prms, ref OwnerData);
                Params = "";
                return res;
            }
            catch (Exception ex)
            {

                throw new COMException(ex.GetType().FullName + ex.Message);
            }
        }

        /// <summary>
        /// DBNull Data becomes { "" }. Any other value is cast to object[] before the try, so a
        /// non-array argument throws InvalidCastException directly to the caller rather than as a
        /// COMException.
        /// </summary>
        public object AS_DataRequest(string ProviderName, object Data)
        {

            object[] prms;
            if (!(Data is System.DBNull))
            {
                prms = (object[])Data;
            }
            else
            {
                prms = new object[1];
                prms[0] = ""; 
            }
            try
            {
                return com.AS_DataRequest(ProviderName, prms);
            }
            catch (System.ServiceModel.FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (System.ServiceModel.CommunicationException)
            {
                // Only communication failures reconnect here; a timeout is reported to the user as
                // an expired session.
                InicializaServer();
                return com.AS_DataRequest(ProviderName, prms);
            }
            catch (TimeoutException ex)
            {

                // Reports the exception type name followed by the idle-timeout text, with no
                // separator and without the original message.
                throw new COMException(ex.GetType().FullName + Message);
            }
            catch (Exception ex)
            {

                throw new COMException(ex.GetType().FullName + ex.Message);
            }
        }

        /// <summary>
        /// Follows the same pattern as AS_DataRequest: a communication failure reconnects and
        /// repeats the call once, and a timeout becomes a COMException.
        /// </summary>
        public object AS_GetProviderNames()
        {
            try
            {
                return com.AS_GetProviderNames();
            }
            catch (System.ServiceModel.FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (System.ServiceModel.CommunicationException)
            {
                InicializaServer();
                return com.AS_GetProviderNames();
            }
            catch (TimeoutException ex)
            {

                throw new COMException(ex.GetType().FullName + Message);
            }
            catch (Exception ex)
            {

                throw new COMException(ex.GetType().FullName + ex.Message);
            }
        }

        /// <summary>
        /// OwnerData is passed by ref, so whatever the service sets is visible to the COM caller.
        /// Only a communication failure triggers a reconnect.
        /// </summary>
        public object AS_GetParams(string ProviderName, ref object OwnerData)
        {
            try
            {
                return com.AS_GetParams(ProviderName, ref OwnerData);
            }
            catch (System.ServiceModel.FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (System.ServiceModel.CommunicationException)
            {
                InicializaServer();
                return com.AS_GetParams(ProviderName, ref OwnerData);
            }
            catch (TimeoutException ex)
            {

                throw new COMException(ex.GetType().FullName + Message);
            }
            catch (Exception ex)
            {

                throw new COMException(ex.GetType().FullName + ex.Message);
            }
        }

        /// <summary>
        /// Row and RequestType are forwarded unchanged. Retry and error handling match
        /// AS_GetParams.
        /// </summary>
        public object AS_RowRequest(string ProviderName, object Row, int RequestType, ref object OwnerData)
        {
            try
            {
                return com.AS_RowRequest(ProviderName, Row, RequestType, ref OwnerData);
            }
            catch (System.ServiceModel.FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (System.ServiceModel.CommunicationException)
            {
                InicializaServer();
                return com.AS_RowRequest(ProviderName, Row, RequestType, ref OwnerData);
            }
            catch (TimeoutException ex)
            {

                throw new COMException(ex.GetType().FullName + Message);
            }
            catch (Exception ex)
            {

                throw new COMException(ex.GetType().FullName + ex.Message);
            }
        }

        /// <summary>
        /// No failure is retried here. A communication failure is rethrown with its own message,
        /// and a timeout gets the idle-timeout text.
        /// </summary>
        public void AS_Execute(string ProviderName, string CommandText, ref object Params, ref object OwnerData)
        {
            try
            {
                com.AS_Execute(ProviderName, CommandText, ref Params, ref OwnerData);
            }
            catch (System.ServiceModel.FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (System.ServiceModel.CommunicationException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (TimeoutException ex)
            {

                throw new COMException(ex.GetType().FullName + Message);
            }
            catch (Exception ex)
            {

                throw new COMException(ex.GetType().FullName + ex.Message);
            }
        }

        #endregion

        /// <summary>
        /// These values are kept so that InicializaServer can rebuild the channel after a failure.
        /// Each call aborts and replaces the current channel.
        /// </summary>
        public void Set_Appserver(string valueA, string valueB)
        {
            g_host = valueA;
            g_port = valueB;

            ((System.ServiceModel.IClientChannel)com)?.Abort();
            // On the first call com is null, and casting null to the interface yields null, so the
            // ?. skips Abort. Abort discards the old channel immediately instead of waiting for a
            // graceful close.
            com = new KactusDiscovery.ServiceWrapper<ServiceReference.IAppServerWcfService>(valueA, valueB).Channel;

        }

        /// <summary>
        /// Returns the service's result code. Communication and timeout failures are not thrown:
        /// they return 1 with the error text and p_data_out set to 0, which is the value
        /// InicializaServer treats as a failed login.
        /// </summary>
        public int ProgramLogin(object p_data_in, out object p_data_out, out string p_txtError)
        {
            try
            {
                // Stored before the service call, so a later reconnect replays this input even
                // when this login attempt failed.
                g_data_in = p_data_in;


                // A non-array argument throws InvalidCastException here, which the final catch
                // turns into a COMException carrying only the message.
                object[] pIn = (object[])p_data_in;
                object[] pOut;
                int result = com.ProgramLogin(pIn, out pOut, out p_txtError);
                p_data_out = pOut;
                return result;

            }
            catch (System.ServiceModel.FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (System.ServiceModel.CommunicationException ex)
            {

                p_data_out = 0;
                p_txtError = ex.Message;
                return 1;
            }
            catch (TimeoutException ex)
            {
                p_data_out = 0;
                p_txtError = ex.Message;
                return 1;
            }
            catch (Exception ex)
            {

                throw new COMException(ex.Message);
            }
        }


        /// <summary>
        /// DBNull input becomes { "" }. Other input is cast to object[] before the try, so an
        /// invalid type escapes as InvalidCastException. Communication and timeout failures are
        /// both reported as an expired session and are not retried.
        /// </summary>
        public int Generic(object pDataIN, out object pDataOUT)
        {
            object[] pIn;
            if (pDataIN is DBNull)
            {
                pIn = new object[1];
                pIn[0] = "";
            }
            else
            {
                pIn = (object[])pDataIN;
            }

            try
            {
                object[] pOut;
                int result = com.Generic(pIn, out pOut);
                pDataOUT = pOut;
                return result;

            }
            catch (System.ServiceModel.FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (System.ServiceModel.CommunicationException ex)
            {
                throw new COMException(ex.GetType().FullName + Message);
            }
            catch (TimeoutException ex)
            {
                throw new COMException(ex.GetType().FullName + Message);
            }
            catch (Exception ex)
            {

                throw new COMException(ex.GetType().FullName + ex.Message);
            }
        }

        /// <summary>
        /// From here on, error messages put two spaces between the type name and the text, unlike
        /// the AS_ methods, which use no separator.
        /// </summary>
        public DateTime BuscarFechaServidor()
        {
            try
            {
                return com.BuscarFechaServidor();
            }
            catch (System.ServiceModel.FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (System.ServiceModel.CommunicationException ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + Message);
            }
            catch (TimeoutException ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + Message);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + ex.Message);
            }
        }

        /// <summary>
        /// Sends the given program code to the service. The method has no result, and all failures
        /// are rethrown as COMException without retry.
        /// </summary>
        public void ActualizarSalidas(string pStCodProg)
        {
            try
            {
                com.ActualizarSalidas(pStCodProg);
            }
            catch (System.ServiceModel.FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (System.ServiceModel.CommunicationException ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + Message);
            }
            catch (TimeoutException ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + Message);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + ex.Message);
            }
        }

        /// <summary>
        /// The cast sits inside the try, so a non-array pArrPrograma becomes a COMException naming
        /// InvalidCastException. The string arguments are forwarded untouched.
        /// </summary>
        public void BuscarPathProgramaArreglo(object pArrPrograma, string pStParams, string pStTipUsua, string pStCodUsua, out object pDataOUT)
        {
            try
            {
                object[] pIn = (object[])pArrPrograma;
                object[] pOut;
                com.BuscarPathProgramaArreglo(pIn, pStParams, pStTipUsua, pStCodUsua, out pOut);
                pDataOUT = pOut;
            }
            catch (System.ServiceModel.FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (System.ServiceModel.CommunicationException ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + Message);
            }
            catch (TimeoutException ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + Message);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + ex.Message);
            }
        }

        /// <summary>
        /// Returns the service's integer result directly. A cast failure is caught inside the try,
        /// as in BuscarPathProgramaArreglo.
        /// </summary>
        public int GenerarRMT(object pDataIN)
        {
            try
            {
                object[] pArrDatos = (object[])pDataIN;
                return com.GenerarRMT(pArrDatos);
            }
            catch (System.ServiceModel.FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (System.ServiceModel.CommunicationException ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + Message);
            }
            catch (TimeoutException ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + Message);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + ex.Message);
            }
        }

        /// <summary>
        /// The input must be an object array; the call is made only for its effect on the server.
        /// </summary>
        public void AsignaEmpresa(object pDataIN)
        {
            try
            {
                object[] pArrDatos = (object[])pDataIN;
                com.AsignaEmpresa(pArrDatos);
            }
            catch (System.ServiceModel.FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (System.ServiceModel.CommunicationException ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + Message);
            }
            catch (TimeoutException ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + Message);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + ex.Message);
            }
        }

        /// <summary>
        /// Besides the AS_ methods, this is one of the calls that reconnects on both communication
        /// and timeout failures, then repeats the call once.
        /// </summary>
        public int EjecutarSQL(object pDataIN, out object pDataOUT, out string pStError)
        {
            object[] pIN;
            object[] pOUT;
            int iRespuesta;

            try
            {
                pIN = (object[])pDataIN;
                iRespuesta = com.EjecutarSQL(pIN, out pOUT, out pStError);
                pDataOUT = pOUT;
                return iRespuesta;
            }
            catch (System.ServiceModel.FaultException ex)
            {
                throw new COMException(ex.Message);
            }
            catch (System.ServiceModel.CommunicationException)
            {
                InicializaServer();
                // The input is cast again, and pStError and pDataOUT are assigned only by the
                // repeated call. A failure there propagates unwrapped.
                object[] pIN2 = (object[])pDataIN;
                object[] pOUT2;
                int iRespuesta2 = com.EjecutarSQL(pIN2, out pOUT2, out pStError);
                pDataOUT = pOUT2;
                return iRespuesta2;
            }
            catch (TimeoutException)
            {
                InicializaServer();
                object[] pIN2 = (object[])pDataIN;
                object[] pOUT2;
                int iRespuesta2 = com.EjecutarSQL(pIN2, out pOUT2, out pStError);
                pDataOUT = pOUT2;
                return iRespuesta2;
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + ex.Message);
            }
        }

        #region IDisposable Members

        /// <summary>
        /// A channel in the Faulted state cannot be closed gracefully, because Close would throw,
        /// so it is aborted instead. Any other state gets a normal Close. A null channel, such as
        /// when Set_Appserver was never called, is skipped.
        /// </summary>
        public void Dispose()
        {
            if (com != null)
            {
                if (((System.ServiceModel.IClientChannel)com).State == System.ServiceModel.CommunicationState.Faulted)
                {
                    ((System.ServiceModel.IClientChannel)com).Abort();
                }
                else
                {
                    ((System.ServiceModel.IClientChannel)com).Close();
                }
            }

        }

        #endregion
    }

    /// <summary>
    /// COM-visible interface with its own Guid, implemented by KNmTopem. It lists the non-Midas
    /// operations that clients can bind to early.
    /// </summary>
    [ComVisible(true)]
    [Guid("BC29F022-C7E0-467B-AF64-1738B0A3A776")]
    public interface IKNmTopem
    {
        void Set_Appserver(string valueA, string valueB);
        int ProgramLogin(object p_data_in, out object p_data_out, out string p_txtError);
        int Generic(object pDataIN, out object pDataOUT);
        DateTime BuscarFechaServidor();
        void ActualizarSalidas(string pStCodProg);
        void BuscarPathProgramaArreglo(object pArrPrograma, string pStParams, string pStTipUsua, string pStCodUsua, out object pDataOUT);
        int GenerarRMT(object pDataIN);
        void AsignaEmpresa(object pDataIN);
        int EjecutarSQL(object pDataIN, out object pDataOUT, out string pStError);
    }
}
