/*
 * Exposes to COM clients a facade that forwards data-provider calls (the AS_ methods) and
 * application calls to a remote WCF service through the channel held in com. A caller must call
 * Set_Appserver first, to build the channel, and then ProgramLogin, because these store the
 * server, port and login data that InicializaServer later replays to reconnect. The forwarding
 * methods cast or wrap COM variants into object arrays before each call and turn most service
 * exceptions into COMException. AS_ApplyUpdates, AS_GetRecords, AS_DataRequest,
 * AS_GetProviderNames, AS_GetParams, AS_RowRequest and EjecutarSQL reconnect once and repeat the
 * call after a CommunicationException; the rest report the failure. Dispose closes the channel, or
 * aborts it if it has faulted.
 */
using System;
using System.Runtime.InteropServices;
using System.ServiceModel;
using KactusDiscovery;

namespace KNmRpslcBD
{
    /// <summary>
    /// The fixed Guid is the COM interface ID, so registered clients keep binding to this contract
    /// across rebuilds; changing it or reordering members breaks early-bound callers.
    /// </summary>
    [Guid("2112E20E-C51E-41AD-8EC1-0CA80E1C36A6")]
    [ComVisible(true)]
    public interface IAppServerFacade
    {
        void Set_Appserver(string server, string port);
        int ProgramLogin(object p_data_in, out object p_data_out, out string p_txtError);

        int Generic(object pDataIN, out object pDataOUT);
        DateTime BuscarFechaServidor();
        void ActualizarSalidas(string pStCodProg);
        void BuscarPathProgramaArreglo(object pArrPrograma, string pStParams, string pStTipUsua, string pStCodUsua, out object pDataOUT);
        int GenerarRMT(object pDataIN);
        void AsignaEmpresa(object pDataIN);
        int EjecutarSQL(object pDataIN, out object pDataOUT, out string pStError);
    }

    /// <summary>
    /// AutoDual publishes the class's own members as a dual interface and ProgId lets late-bound
    /// clients create it by name, so both are part of the COM contract.
    /// </summary>
    [Guid("B47E14CA-95BE-452E-AFA6-3504F48C33D5")]
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.AutoDual)]
    [ProgId("KNmRpslcBD.KNmRpslc")]
    public class KNmRpslc : IAppServerFacade, Midas.IAppServer, IDisposable
    {
        /// <summary>
        /// The WCF channel used by every call; it is null until Set_Appserver runs, and any call
        /// made before that fails with a NullReferenceException that the catch blocks turn into a
        /// COMException.
        /// </summary>
        ServiceReference.IKNmRpslcWCF com;
        /// <summary>
        /// Login data saved by ProgramLogin and replayed by InicializaServer; g_data_out and
        /// g_Txterror only receive the replayed login's results.
        /// </summary>
        private object g_data_in;
        private object g_data_out;
        private string g_Txterror;
        private string g_server;
        private string g_port;
        /// <summary>
        /// Inactivity-timeout text, appended to the exception type name when a timeout or dropped
        /// channel is reported to the caller.
        /// </summary>
        private string Message = "El tiempo de inactividad ha sido superado, por favor ingrese nuevamente";

        public KNmRpslc() { }

        private void InicializaServer()
        {
            // Rebuilds the channel from the saved server and port, because after a
            // CommunicationException the old channel can no longer be used.
            Set_Appserver(g_server, g_port);
            // A login result of 1 is treated as failure and raised with the server's error text;
            // since ProgramLogin returns 0 on communication or timeout errors, those do not throw
            // here and the caller's retry then runs on the new channel.
            if (ProgramLogin(g_data_in, out g_data_out, out g_Txterror) == 1)
            {
                throw new COMException(g_Txterror);
            }
        }

        public void Set_Appserver(string server, string port)
        {
            g_server = server;
            g_port = port;
            // Replaces the channel on every call; the earlier channel is not closed here.
            com = new ServiceWrapper<KNmRpslcBD.ServiceReference.IKNmRpslcWCF>(server, port).Channel;
        }

        private void OnChannelFaulted(object sender, EventArgs e)
        {
        }

        #region IDisposable Members
        public void Dispose()
        {
            if (com != null)
            {
                // Close on a faulted WCF channel throws, so a faulted channel is aborted instead
                // and the method returns before Close.
                if (((IClientChannel)com).State == CommunicationState.Faulted)
                {
                    ((IClientChannel)com).Abort();
                    return;
                }
                ((IClientChannel)com).Close();
            }
        }
        #endregion

        //AppServer Operation
        #region IAppServer Members
        public object AS_ApplyUpdates(string ProviderName, object Delta, int MaxErrors, out int ErrorCount,
                                      ref object OwnerData)
        {
            try
            {
                // FaultException is caught before CommunicationException because it derives from
                // it; swapping the order would treat server-side faults as dropped connections and
                // trigger a reconnect.
                object obj = com.AS_ApplyUpdates(ProviderName, Delta, MaxErrors, out ErrorCount,
                                                   ref OwnerData);
                if (obj == null)
                {
                    // A null result is returned as DBNull.Value, which COM interop marshals as a
                    // null variant rather than an empty object reference.
                    return DBNull.Value;
                }
                return obj;
            }
            catch (FaultException lFaultException)
            {
                throw new COMException(lFaultException.Message);
            }
            catch (CommunicationException)
            {
                // Retry path: one reconnect and one repeated call. An exception thrown inside this
                // catch block is not caught by the sibling handlers, so it reaches the COM caller
                // without being wrapped.
                InicializaServer();
                object obj = com.AS_ApplyUpdates(ProviderName, Delta, MaxErrors, out ErrorCount,
                                                   ref OwnerData);
                if (obj == null)
                {
                    return DBNull.Value;
                }
                return obj;
            }
            catch (TimeoutException lTimeoutException)
            {
                // TimeoutException is not a CommunicationException, so timeouts land here and are
                // reported without a retry.
                throw new COMException(lTimeoutException.GetType().FullName + Message);
            }
            catch (Exception lException)
            {
                throw new COMException(lException.GetType().FullName + lException.Message);
            }
        }

        public object AS_GetRecords(string ProviderName, int Count, out int RecsOut, int Options,
                                    string CommandText, ref object Params, ref object OwnerData)
        {
            // A null CommandText is sent as an empty string, and a DBNull Params is replaced by ""
            // so that it is wrapped below like any single value.
            if (CommandText == null)
                CommandText = "";
            if (Params is DBNull)
                Params = "";
            Object[] pObjParams = null;
            // The service takes an object array: an array passes through unchanged, and any single
            // value becomes a one-element array, e.g. Params = 5 gives {5} and DBNull gives {""}.
            if (Params is Object[])
                pObjParams = (Object[])Params;
            else
            {
                pObjParams = new object[1];
                pObjParams[0] = Params;
            }
            try
            {
                object obj = com.AS_GetRecords(ProviderName, Count, out RecsOut, Options, CommandText,
                                                 ref pObjParams, ref OwnerData);
                // Params is reset to "" after the call, so any values the service writes back into
                // pObjParams are not returned to the COM caller.
                Params = "";
                return obj;
            }
            catch (FaultException lFaultException)
            {
                throw new COMException(lFaultException.Message);
            }
            catch (CommunicationException)
            {
                InicializaServer();
                object obj = com.AS_GetRecords(ProviderName, Count, out RecsOut, Options, CommandText,
                                                 ref pObjParams, ref OwnerData);
                Params = "";
                return obj;
            }
            catch (TimeoutException)
            {
                // Unlike the other AS_ methods, a timeout here also reconnects and repeats the
                // call instead of raising the inactivity message.
                InicializaServer();
                object obj = com.AS_GetRecords(ProviderName, Count, out RecsOut, Options, CommandText,
                                                 ref pObjParams, ref OwnerData);
                Params = "";
                return obj;
            }
            catch (Exception lException)
            {
                throw new COMException(lException.GetType().FullName + lException.Message);
            }
        }

        public object AS_DataRequest(string ProviderName, object Data)
        {
            Object[] pObjData = null;
            // Any value that is not DBNull is cast to an object array; this cast sits outside the
            // try, so an InvalidCastException is not turned into a COMException. DBNull becomes
            // {""}.
            if (!(Data is DBNull))
                pObjData = (Object[])Data;
            else
            {
                pObjData = new object[1];
                pObjData[0] = "";
            }
            try
            {
                return com.AS_DataRequest(ProviderName, pObjData);
            }
            catch (FaultException lFaultException)
            {
                throw new COMException(lFaultException.Message);
            }
            catch (CommunicationException)
            {
                InicializaServer();
                return com.AS_DataRequest(ProviderName, pObjData);
            }
            catch (TimeoutException lTimeoutException)
            {
                throw new COMException(lTimeoutException.GetType().FullName + Message);
            }
            catch (Exception lException)
            {
                throw new COMException(lException.GetType().FullName + lException.Message);
            }
        }

        public object AS_GetProviderNames()
        {
            try
            {
                return com.AS_GetProviderNames();
            }
            catch (FaultException lFaultException)
            {
                throw new COMException(lFaultException.Message);
            }
            catch (CommunicationException)
            {
                InicializaServer();
                return com.AS_GetProviderNames();
            }
            catch (TimeoutException lTimeoutException)
            {
                throw new COMException(lTimeoutException.GetType().FullName + Message);
            }
            catch (Exception lException)
            {
                throw new COMException(lException.GetType().FullName + lException.Message);
            }
        }

        public object AS_GetParams(string ProviderName, ref object OwnerData)
        {
            try
            {
                return com.AS_GetParams(ProviderName, ref OwnerData);
            }
            catch (FaultException lFaultException)
            {
                throw new COMException(lFaultException.Message);
            }
            catch (CommunicationException)
            {
                InicializaServer();
                return com.AS_GetParams(ProviderName, ref OwnerData);
            }
            catch (TimeoutException lTimeoutException)
            {
                throw new COMException(lTimeoutException.GetType().FullName + Message);
            }
            catch (Exception lException)
            {
                throw new COMException(lException.GetType().FullName + lException.Message);
            }
        }

        public object AS_RowRequest(string ProviderName, object Row, int RequestType,
                                    ref object OwnerData)
        {
            try
            {
                return com.AS_RowRequest(ProviderName, Row, RequestType, ref OwnerData);
            }
            catch (FaultException lFaultException)
            {
                throw new COMException(lFaultException.Message);
            }
            catch (CommunicationException)
            {
                InicializaServer();
                return com.AS_RowRequest(ProviderName, Row, RequestType, ref OwnerData);
            }
            catch (TimeoutException lTimeoutException)
            {
                throw new COMException(lTimeoutException.GetType().FullName + Message);
            }
            catch (Exception lException)
            {
                throw new COMException(lException.GetType().FullName + lException.Message);
            }
        }

        public void AS_Execute(string ProviderName, string CommandText, ref object Params,
                               ref object OwnerData)
        {
            try
            {
                com.AS_Execute(ProviderName, CommandText, ref Params, ref OwnerData);
            }
            catch (FaultException lFaultException)
            {
                throw new COMException(lFaultException.Message);
            }
            catch (CommunicationException lCommunicationException)
            {
                // No reconnect is attempted here; the communication error is raised to the caller
                // with its own message.
                throw new COMException(lCommunicationException.Message);
            }
            catch (TimeoutException lTimeoutException)
            {
                throw new COMException(lTimeoutException.GetType().FullName + Message);
            }
            catch (Exception lException)
            {
                throw new COMException(lException.GetType().FullName + lException.Message);
            }
        }
        #endregion

        #region IAppServerFacade Members
        public int ProgramLogin(object p_data_in, out object p_data_out, out string p_txtError)
        {
            try
            {
                // The input is saved before the call so that later reconnects replay it, even if
                // the call below fails.
                g_data_in = p_data_in;
                Object[] pDataIn = (Object[])p_data_in;
                Object[] pObjDataOut;
                int aux = com.ProgramLogin(pDataIn, out pObjDataOut, out p_txtError);
                p_data_out = pObjDataOut;
                return aux;
            }
            catch (FaultException lFaultException)
            {
                throw new COMException(lFaultException.Message);
            }
            catch (CommunicationException lCommunicationException)
            {
                // Communication and timeout errors do not throw: the method returns 0, sets
                // p_data_out to a boxed 0 and puts the error text in p_txtError.
                p_data_out = 0;
                p_txtError = lCommunicationException.Message;
                return 0;
            }
            catch (TimeoutException lTimeoutException)
            {
                p_data_out = 0;
                p_txtError = lTimeoutException.Message;
                return 0;
            }
            catch (Exception lException)
            {
                // Unlike the other handlers, the message is not prefixed with the exception type
                // name.
                throw new COMException(lException.Message);
            }
        }

        public int Generic(object pDataIN, out object pDataOUT)
        {
            object[] pObjDataIn;
            // A DBNull input is sent as the one-element array {""}; any other value must already
            // be an object array.
            if (pDataIN is DBNull)
            {
                pObjDataIn = new object[1];
                pObjDataIn[0] = "";
            }
            else
                pObjDataIn = (Object[])pDataIN;
            try
            {
                Object[] pObjDataOut;
                int aux = com.Generic(pObjDataIn, out pObjDataOut);
                pDataOUT = pObjDataOut;
                return aux;
            }
            catch (FaultException lFaultException)
            {
                throw new COMException(lFaultException.Message);
            }
            catch (CommunicationException lCommunicationException)
            {
                // Communication failures are not retried here; the caller gets the type name plus
                // the inactivity message, which tells the user to log in again.
                throw new COMException(lCommunicationException.GetType().FullName + Message);
            }
            catch (TimeoutException lTimeoutException)
            {
                throw new COMException(lTimeoutException.GetType().FullName + Message);
            }
            catch (Exception lException)
            {
                throw new COMException(lException.GetType().FullName + lException.Message);
            }
        }

        public DateTime BuscarFechaServidor()
        {
            try
            {
                return com.BuscarFechaServidor();
            }
            catch (FaultException lFaultException)
            {
                throw new COMException(lFaultException.Message);
            }
            catch (CommunicationException lCommunicationException)
            {
                // This group of methods separates the type name from the message with two spaces
                // and never retries.
                throw new COMException(lCommunicationException.GetType().FullName + "  " + Message);
            }
            catch (TimeoutException lTimeoutException)
            {
                throw new COMException(lTimeoutException.GetType().FullName + "  " + Message);
            }
            catch (Exception lException)
            {
                throw new COMException(lException.GetType().FullName + "  " + lException.Message);
            }
        }

        public void ActualizarSalidas(string pStCodProg)
        {
            try
            {
                com.ActualizarSalidas(pStCodProg);
            }
            catch (FaultException lFaultException)
            {
                throw new COMException(lFaultException.Message);
            }
            catch (CommunicationException lCommunicationException)
            {
                throw new COMException(lCommunicationException.GetType().FullName + "  " + Message);
            }
            catch (TimeoutException lTimeoutException)
            {
                throw new COMException(lTimeoutException.GetType().FullName + "  " + Message);
            }
            catch (Exception lException)
            {
                throw new COMException(lException.GetType().FullName + "  " + lException.Message);
            }
        }

        public void BuscarPathProgramaArreglo(object pArrPrograma, string pStParams, string pStTipUsua, string pStCodUsua, out object pDataOUT)
        {
            try
            {
                // The program list must arrive as an object array; a failed cast is caught by the
                // general handler below.
                object[] pArrPrograma_param = (Object[])pArrPrograma;
                object[] pObjDataOut;
                com.BuscarPathProgramaArreglo(pArrPrograma_param, pStParams, pStTipUsua, pStCodUsua, out pObjDataOut);
                pDataOUT = pObjDataOut;
            }
            catch (FaultException lFaultException)
            {
                throw new COMException(lFaultException.Message);
            }
            catch (CommunicationException lCommunicationException)
            {
                throw new COMException(lCommunicationException.GetType().FullName + "  " + Message);
            }
            catch (TimeoutException lTimeoutException)
            {
                throw new COMException(lTimeoutException.GetType().FullName + "  " + Message);
            }
            catch (Exception lException)
            {
                throw new COMException(lException.GetType().FullName + "  " + lException.Message);
            }
        }

        public int GenerarRMT(object pDataIN)
        {
            try
            {
                // Casting inside the try means a non-array input is reported as a COMException
                // carrying the type name of the InvalidCastException.
                object[] pDataIn_param = (Object[])pDataIN;
                return com.GenerarRMT(pDataIn_param);
            }
            catch (FaultException lFaultException)
            {
                throw new COMException(lFaultException.Message);
            }
            catch (CommunicationException lCommunicationException)
            {
                throw new COMException(lCommunicationException.GetType().FullName + "  " + Message);
            }
            catch (TimeoutException lTimeoutException)
            {
                throw new COMException(lTimeoutException.GetType().FullName + "  " + Message);
            }
            catch (Exception lException)
            {
                throw new COMException(lException.GetType().FullName + "  " + lException.Message);
            }

        }

        public void AsignaEmpresa(object pDataIN)
        {
            try
            {
                object[] pDataIn_param = (Object[])pDataIN;
                com.AsignaEmpresa(pDataIn_param);
            }
            catch (FaultException lFaultException)
            {
                throw new COMException(lFaultException.Message);
            }
            catch (CommunicationException lCommunicationException)
            {
                throw new COMException(lCommunicationException.GetType().FullName + "  " + Message);
            }
            catch (TimeoutException lTimeoutException)
            {
                throw new COMException(lTimeoutException.GetType().FullName + "  " + Message);
            }
            catch (Exception lException)
            {
                throw new COMException(lException.GetType().FullName + "  " + lException.Message);
            }
        }

        public int EjecutarSQL(object pDataIN, out object pDataOUT, out string pStError)
        {
            try
            {
                // The cast is repeated in the retry block because locals declared inside the try
                // are not visible in the catch.
                object[] pDataIN_param = (Object[])pDataIN;
                object[] pObjDataOut;
                int aux = com.EjecutarSQL(pDataIN_param, out pObjDataOut, out pStError);
                pDataOUT = pObjDataOut;
                return aux;
            }
            catch (FaultException lFaultException)
            {
                throw new COMException(lFaultException.Message);
            }
            catch (CommunicationException)
            {
                // Reconnects once and repeats the SQL call; the statement may already have run on
                // the server before the connection dropped, so the retry can run it a second time.
                InicializaServer();
                object[] pDataIN_param = (Object[])pDataIN;
                object[] pObjDataOut;
                int aux = com.EjecutarSQL(pDataIN_param, out pObjDataOut, out pStError);
                pDataOUT = pObjDataOut;
                return aux;
            }
            catch (TimeoutException lTimeoutException)
            {
                throw new COMException(lTimeoutException.GetType().FullName + "  " + Message);
            }
            catch (Exception lException)
            {
                throw new COMException(lException.GetType().FullName + "  " + lException.Message);
            }
        }
        #endregion
    }
}
