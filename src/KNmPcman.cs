/*
 * Bridges COM clients to a session-based WCF service through one shared channel. Each public
 * method turns COM variants such as DBNull or boxed arrays into the object arrays the service
 * contract expects, forwards the call, and reports most errors as COMException. Set_Appserver must
 * run first: it builds the channel and keeps the two values that InicializaServer later replays.
 * ProgramLogin keeps its input as well, so after a lost connection several methods rebuild the
 * channel, repeat the login and retry the call once. Dispose closes the channel, or aborts it if
 * it has faulted.
 */
using System;
using System.Runtime.InteropServices;

using System.ServiceModel;
using KactusDiscovery;
using KNmPcmanBD.ServiceReference;

namespace KNmPcmanBD
{
    [GuidAttribute("6877BF59-3216-4646-89CA-FB1050B73078")]
    [ComVisible(true)]
    [ProgId("KNmPcmanBD.KNmPcman")]
    [ClassInterface(ClassInterfaceType.AutoDual)]
    public class KNmPcman : IKNmPcman, Midas.IAppServer, IDisposable
    {
        #region Inicializacion Variables

        /// <summary>
        /// Service channel shared by every call. It stays null until Set_Appserver runs, so any
        /// remote call made earlier ends in a COMException, and each reconnect replaces it.
        /// </summary>
        ServiceReference.IKNmPcmanWCF com;
        /// <summary>
        /// Input of the last ProgramLogin call, kept so that InicializaServer can repeat the login
        /// after a reconnect.
        /// </summary>
        object g_data_in;
        /// <summary>
        /// This field and the next hold the output and error text of the latest re-login, written
        /// through out arguments when InicializaServer calls ProgramLogin.
        /// </summary>
        object g_data_out;
        string g_Txterror;
        /// <summary>
        /// The two values given to Set_Appserver, replayed by InicializaServer to rebuild the
        /// channel.
        /// </summary>
        string g_valueA;
        string g_valueB;

        /// <summary>
        /// Spanish inactivity-timeout text asking the user to log in again. It is appended after
        /// the exception type name, directly in the remote calls and after two spaces in the helper
        /// calls.
        /// </summary>
        string Message = "El tiempo de inactividad ha sido superado, por favor ingrese nuevamente";

        #endregion

        #region Inicializacion

        /// <summary>
        /// COM creates the object through this parameterless constructor; no channel exists until
        /// Set_Appserver is called.
        /// </summary>
        public KNmPcman()
        {
        }

        /// <summary>
        /// Rebuilds the channel and repeats the stored login before a retry. It throws COMException
        /// when that login fails, so callers retry only on a logged-in channel.
        /// </summary>
        private void InicializaServer()
        {
            // Replaying the saved values aborts the broken channel and opens a fresh one.
            Set_Appserver(g_valueA, g_valueB);
            // A login result of 1 is a refusal, and data of 0 a login lost to a connection failure
            // or timeout. Either surfaces the error text to COM.
            if (ProgramLogin(g_data_in, out g_data_out, out g_Txterror) == 1 || g_data_out is int)
            {
                // For a lost connection the text is the WCF exception message that ProgramLogin
                // returned.
                throw new COMException(g_Txterror);
            }
        }

        /// <summary>
        /// Aborts any existing channel before replacing it, and stores the values for later
        /// reconnects.
        /// </summary>
        public void Set_Appserver(string valueA, string valueB)
        {
            if (com != null)
                ((IClientChannel)com).Abort();
            g_valueA = valueA;
            g_valueB = valueB;
            // The object from Channel is later cast to IClientChannel for Abort, Close and State.
            com = new ServiceWrapper<IKNmPcmanWCF>(valueA, valueB).Channel;
        }
        #endregion

        #region Funciones Remotas

#region Midas AppServer

        /// <summary>
        /// A null result becomes DBNull.Value, so the COM caller receives a Null variant rather
        /// than Empty. A lost connection triggers one reconnect and retry. Exceptions from the
        /// retry reach the caller unwrapped, because they are raised inside the catch block.
        /// </summary>
        public Object AS_ApplyUpdates(string ProviderName, object Delta, int MaxErrors, out int ErrorCount, ref object OwnerData)
        {
            object vdata;
            try
            {
                vdata = com.AS_ApplyUpdates(ProviderName, Delta, MaxErrors, out ErrorCount, ref OwnerData);
                if (vdata == null)
                {
                    return DBNull.Value;
                   
                }
                else
                {
                    return vdata;
                }
                    
            }
            catch (FaultException f)
            {
                // This catch must stay ahead of the CommunicationException one, because
                // FaultException derives from it. A server-side fault is reported here and never
                // triggers a reconnect.
                throw new COMException(f.Message);
            }
            catch (CommunicationException)
            {
                InicializaServer();
                vdata = com.AS_ApplyUpdates(ProviderName, Delta, MaxErrors, out ErrorCount, ref OwnerData);
                if (vdata == null)
                {
                    return DBNull.Value;
                 
                }
                else
                {
                    return vdata;
                }
            }
            catch (TimeoutException e)
            {
                // The server may already have applied the delta, so a timeout is not retried.
                throw new COMException(e.GetType().FullName + Message);
            }
            catch (Exception e)
            {
                // Any other error, such as a call made before Set_Appserver while the channel is
                // null, becomes a COMException with the exception type name followed directly by
                // its message.
                throw new COMException(e.GetType().FullName + e.Message);
            }

        }

        public Object AS_GetRecords(string ProviderName, int Count, out int RecsOut, int Options, string CommandText, ref Object Params, ref Object OwnerData)
        {
            // Null CommandText and DBNull Params are replaced by empty strings, so the service
            // never receives them.
            if (CommandText == null)
                CommandText = "";

            if (Params is DBNull)
                Params = "";

            object[] oParams;
            // A scalar is wrapped, so a Params of 5 is sent as [5] and a DBNull one as [""]. An
            // existing array is sent unchanged.
            if (Params is object[])
            {
                oParams = (object[])Params;
            }
            else
            {
                oParams = new object[1];
                oParams[0] = Params;
            }

            Object vdata;
            try
            {
                vdata = com.AS_GetRecords(ProviderName, Count, out RecsOut, Options, CommandText, ref oParams, ref OwnerData);
                // The caller's Params is reset to an empty string, so changes the service makes to
                // oParams are not passed back to COM.
                Params = "";
                return vdata;
            }
            catch (FaultException f)
            {
                throw new COMException(f.Message);
            }
            catch (CommunicationException)
            {
                InicializaServer();
                vdata = com.AS_GetRecords(ProviderName, Count, out RecsOut, Options, CommandText, ref oParams, ref OwnerData);
                Params = "";
                return vdata;
            }
            catch (TimeoutException)
            {
                // Unlike the other calls, a timeout here also reconnects and retries once.
                InicializaServer();
                vdata = com.AS_GetRecords(ProviderName, Count, out RecsOut, Options, CommandText, ref oParams, ref OwnerData);
                Params = "";
                return vdata;
            }
            catch (Exception e)
            {
                throw new COMException(e.GetType().FullName + e.Message);
            }
        }

        /// <summary>
        /// A Null variant is sent as the one-element array [""].
        /// </summary>
        public Object AS_DataRequest(string ProviderName, Object Data)
        {
            object[] oParams;
            if (Data is DBNull)
            {
                oParams = new object[1];
                oParams[0] = "";
            }
            else
            {
                // This cast sits outside the try, so Data of any other non-array type throws an
                // InvalidCastException that is not turned into a COMException.
                oParams = (object[])Data;
            }

            try
            {
                return com.AS_DataRequest(ProviderName, oParams);
            }
            catch (FaultException f)
            {
                throw new COMException(f.Message);
            }
            catch (CommunicationException)
            {
                InicializaServer();
                return com.AS_DataRequest(ProviderName, oParams);
            }
            catch (TimeoutException e)
            {
                throw new COMException(e.GetType().FullName + Message);
            }
            catch (Exception e)
            {
                throw new COMException(e.GetType().FullName + e.Message);
            }
        }

        /// <summary>
        /// Uses the same pattern as AS_DataRequest: a lost connection is retried once after
        /// reconnecting, and a timeout is reported with the inactivity message.
        /// </summary>
        public Object AS_GetProviderNames()
        {
            try
            {
                return com.AS_GetProviderNames();
            }
            catch (FaultException f)
            {
                throw new COMException(f.Message);
            }
            catch (CommunicationException)
            {
                InicializaServer();
                return com.AS_GetProviderNames();
            }
            catch (TimeoutException e)
            {
                throw new COMException(e.GetType().FullName + Message);
            }
            catch (Exception e)
            {
                throw new COMException(e.GetType().FullName + e.Message);
            }
        }

        /// <summary>
        /// OwnerData passes by reference in both directions, on the first call and on the retry
        /// alike.
        /// </summary>
        public Object AS_GetParams(string ProviderName, ref Object OwnerData)
        {
            try
            {
                return com.AS_GetParams(ProviderName, ref OwnerData);
            }
            catch (FaultException f)
            {
                throw new COMException(f.Message);
            }
            catch (CommunicationException)
            {
                InicializaServer();
                return com.AS_GetParams(ProviderName, ref OwnerData);
            }
            catch (TimeoutException e)
            {
                throw new COMException(e.GetType().FullName + Message);
            }
            catch (Exception e)
            {
                throw new COMException(e.GetType().FullName + e.Message);
            }
        }

        /// <summary>
        /// Row is forwarded as given, with no DBNull handling. The reconnect-and-retry pattern is
        /// the same as in the calls above.
        /// </summary>
        public Object AS_RowRequest(string ProviderName, Object Row, int RequestType, ref Object OwnerData)
        {
            try
            {
                return com.AS_RowRequest(ProviderName, Row, RequestType, ref OwnerData);
            }
            catch (FaultException f)
            {
                throw new COMException(f.Message);
            }
            catch (CommunicationException)
            {
                InicializaServer();
                return com.AS_RowRequest(ProviderName, Row, RequestType, ref OwnerData);
            }
            catch (TimeoutException e)
            {
                throw new COMException(e.GetType().FullName + Message);
            }
            catch (Exception e)
            {
                throw new COMException(e.GetType().FullName + e.Message);
            }
        }

        /// <summary>
        /// Unlike the other AS_ calls, a lost connection is not retried here. Its bare message,
        /// without the type name, becomes the COMException text.
        /// </summary>
        public void AS_Execute(string ProviderName, string CommandText, ref Object Params, ref Object OwnerData)
        {
            try
            {
                com.AS_Execute(ProviderName, CommandText, ref Params, ref OwnerData);
            }
            catch (FaultException f)
            {
                throw new COMException(f.Message);
            }
            catch (CommunicationException e)
            {
                throw new COMException(e.Message);
            }
            catch (TimeoutException e)
            {
                throw new COMException(e.GetType().FullName + Message);
            }
            catch (Exception e)
            {
                throw new COMException(e.GetType().FullName + e.Message);
            }
        }
#endregion

        /// <summary>
        /// Stores the input before calling, so even a failed login leaves it ready for
        /// InicializaServer to replay.
        /// </summary>
        public int ProgramLogin(object p_data_in, out object p_data_out, out string p_txtError)
        {
            try
            {
                g_data_in = p_data_in;
                // The input must be an object array. Any other non-null type throws
                // InvalidCastException, which becomes a COMException.
                object[] pDataIN = (object[])p_data_in;
                object[] pDataOUT;
                int ivRespuesta = com.ProgramLogin(pDataIN, out pDataOUT, out p_txtError);
                p_data_out = pDataOUT;
                return ivRespuesta;
            }
            catch (FaultException f)
            {
                throw new COMException(f.Message);
            }
            catch (CommunicationException ce)
            {
                // Connection failures and timeouts are returned rather than thrown, as result 0,
                // data boxed int 0 and the exception text. InicializaServer recognises this case
                // through its int check.
                p_data_out = 0;
                p_txtError = ce.Message;
                return 0;
            }
            catch (TimeoutException te)
            {
                p_data_out = 0;
                p_txtError = te.Message;
                return 0;
            }
            catch (Exception e)
            {
                throw new COMException(e.Message);
            }
        }

        /// <summary>
        /// A Null variant is sent as [""]. No reconnect is attempted, and connection failures and
        /// timeouts both report the inactivity message.
        /// </summary>
        public int Generic(object pDataIN, out object pDataOUT)
        {
            object[] paDataIN;

            if (pDataIN is DBNull)
            {
                paDataIN = new object[1];
                paDataIN[0] = "";
            }
            else
                paDataIN = (object[])pDataIN;

            try
            {
                object[] vPdataOUT;
                int vRespuesta = com.Generic(paDataIN, out vPdataOUT);
                pDataOUT = vPdataOUT;
                return vRespuesta;
            }
            catch (FaultException f)
            {
                throw new COMException(f.Message);
            }
            catch (CommunicationException ce)
            {
                throw new COMException(ce.GetType().FullName + Message);
            }
            catch (TimeoutException te)
            {
                throw new COMException(te.GetType().FullName + Message);
            }
            catch (Exception e)
            {
                throw new COMException(e.GetType().FullName + e.Message);
            }
        }

        #region comodines

        /// <summary>
        /// Returns the server's date and time. This and the helper calls below never reconnect;
        /// their errors carry the type name, two spaces, and then either the inactivity message or
        /// the exception message.
        /// </summary>
        public DateTime BuscarFechaServidor()
        {
            try
            {
                return com.BuscarFechaServidor();
            }
            catch (FaultException f)
            {
                throw new COMException(f.Message);
            }
            catch (CommunicationException ce)
            {
                throw new COMException(ce.GetType().FullName + "  " + Message);
            }
            catch (TimeoutException te)
            {
                throw new COMException(te.GetType().FullName + "  " + Message);
            }
            catch (Exception e)
            {
                throw new COMException(e.GetType().FullName + "  " + e.Message);
            }
        }

        /// <summary>
        /// Sends a single string code and returns nothing.
        /// </summary>
        public void ActualizarSalidas(string pStCodProg)
        {
            try
            {
                com.ActualizarSalidas(pStCodProg);
            }
            catch (FaultException f)
            {
                throw new COMException(f.Message);
            }
            catch (CommunicationException ce)
            {
                throw new COMException(ce.GetType().FullName + "  " + Message);
            }
            catch (TimeoutException te)
            {
                throw new COMException(te.GetType().FullName + "  " + Message);
            }
            catch (Exception e)
            {
                throw new COMException(e.GetType().FullName + "  " + e.Message);
            }
        }

        /// <summary>
        /// The cast sits inside the try, so a non-array argument ends in a COMException. The
        /// returned array is handed back to COM as a plain object.
        /// </summary>
        public void BuscarPathProgramaArreglo(object pArrPrograma, string pStParams, string pStTipUsua, string pStCodUsua, out object pDataOUT)
        {
            try
            {
                object[] parrprog = (object[])pArrPrograma;
                object[] ppDataOUT;
                com.BuscarPathProgramaArreglo(parrprog, pStParams, pStTipUsua, pStCodUsua, out ppDataOUT);
                pDataOUT = ppDataOUT;
            }
            catch (FaultException f)
            {
                throw new COMException(f.Message);
            }
            catch (CommunicationException ce)
            {
                throw new COMException(ce.GetType().FullName + "  " + Message);
            }
            catch (TimeoutException te)
            {
                throw new COMException(te.GetType().FullName + "  " + Message);
            }
            catch (Exception e)
            {
                throw new COMException(e.GetType().FullName + "  " + e.Message);
            }
        }

        /// <summary>
        /// Returns the service's integer result unchanged; the cast inside the try turns a bad
        /// argument into a COMException.
        /// </summary>
        public int GenerarRMT(object pDataIN)
        {
            try
            {
                object[] paDataIN = (object[])pDataIN;
                return com.GenerarRMT(paDataIN);
            }
            catch (FaultException f)
            {
                throw new COMException(f.Message);
            }
            catch (CommunicationException ce)
            {
                throw new COMException(ce.GetType().FullName + "  " + Message);
            }
            catch (TimeoutException te)
            {
                throw new COMException(te.GetType().FullName + "  " + Message);
            }
            catch (Exception e)
            {
                throw new COMException(e.GetType().FullName + "  " + e.Message);
            }
        }

        /// <summary>
        /// Same shape as GenerarRMT, but no result is returned.
        /// </summary>
        public void AsignaEmpresa(object pDataIN)
        {
            try
            {
                object[] paDataIN = (object[])pDataIN;
                com.AsignaEmpresa(paDataIN);
            }
            catch (FaultException f)
            {
                throw new COMException(f.Message);
            }
            catch (CommunicationException ce)
            {
                throw new COMException(ce.GetType().FullName + "  " + Message);
            }
            catch (TimeoutException te)
            {
                throw new COMException(te.GetType().FullName + "  " + Message);
            }
            catch (Exception e)
            {
                throw new COMException(e.GetType().FullName + "  " + e.Message);
            }
        }
        #endregion

        /// <summary>
        /// Reconnects and retries once on a lost connection. A timeout is not retried, since the
        /// server may already have run the statement. The retry casts pDataIN again because vData
        /// is not definitely assigned inside the catch.
        /// </summary>
        public int EjecutarSQL(object pDataIN, out object pDataOUT, out string pStError)
        {
            object[] vData, paDataOUT;
            int vRespuesta;
            try
            {
                // The cast sits inside the try, so a bad argument is reported as a COMException
                // instead of reaching the retry path.
                vData = (object[])pDataIN;
                vRespuesta = com.EjecutarSQL(vData, out paDataOUT, out pStError);
                pDataOUT = paDataOUT;
                return vRespuesta;
            }
            catch (FaultException f)
            {
                throw new COMException(f.Message);
            }
            catch (CommunicationException)
            {
                // If the retry itself fails, its exception reaches the caller unwrapped.
                InicializaServer();
                object[] paDataIN = (object[])pDataIN;
                int pRespuesta = com.EjecutarSQL(paDataIN, out paDataOUT, out pStError);
                pDataOUT = paDataOUT;
                return pRespuesta;
            }
            catch (TimeoutException te)
            {
                throw new COMException(te.GetType().FullName + "  " + Message);
            }
            catch (Exception e)
            {
                throw new COMException(e.GetType().FullName + "  " + e.Message);
            }
        }
        #endregion

        #region MetodosPrivados

        private void OnChannelFaulted(object sender, EventArgs e)
        {
        }
        #endregion
        
        #region IDisposable Members

    /// <summary>
    /// A faulted channel is aborted because Close on a faulted WCF channel throws; a healthy
    /// channel is closed gracefully.
    /// </summary>
    public void Dispose()
    {
        if (com != null)
        {
            if (((IClientChannel)com).State == CommunicationState.Faulted)
                ((IClientChannel)com).Abort();
            else
                ((IClientChannel)com).Close();
        }
    }

    #endregion

    }
}
