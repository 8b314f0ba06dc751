/*
 * Acts as a COM object that forwards each call to a WCF service channel. It turns COM variants
 * into the object arrays the service contract expects, and turns WCF failures into COMException.
 * Set_Appserver must run first, because it builds the channel every other method uses and keeps
 * host and port. ProgramLogin keeps its input so that InicializaServer can rebuild the channel and
 * log in again. After a dropped connection, AS_Execute, Generic and the non-AS_ calls other than
 * EjecutarSQL report an error, while the remaining AS_ calls and EjecutarSQL reconnect and resend
 * once. Dispose closes or aborts the channel depending on its state.
 */
using System;
using System.Runtime.InteropServices;
using System.ServiceModel;

namespace ComAppServerBridge
{
    /// <summary>
    /// AutoDual exposes the public methods of the class through a generated dual interface, so COM
    /// clients can bind either early or late; the ProgId and Guid identify the class when it is
    /// registered.
    /// </summary>
    [ClassInterface(ClassInterfaceType.AutoDual)]
    [ProgId("KNmHeempBD.KNmHeemp")]
    [Guid("C47885A1-3606-4573-8C7B-EDFA7C1595C5")]
    [ComVisible(true)]
    public class KNmHeemp : IComAppServerClient, Midas.IAppServer, IDisposable
    {
        /// <summary>
        /// The text is appended right after the exception type name, with no separator in the AS_
        /// methods and with two spaces in the other methods; for example, "System.TimeoutException"
        /// is followed directly by this text.
        /// </summary>
        private string SessionExpiredMessage = "El tiempo de inactividad ha sido superado, por favor ingrese nuevamente";
        /// <summary>
        /// The channel is built by Set_Appserver and is null until then, so a call made earlier
        /// fails with NullReferenceException, which the general catch wraps in a COMException.
        /// </summary>
        private ServiceReference.IAppServiceWCF com;
        /// <summary>
        /// Holds the last input given to ProgramLogin, which InicializaServer replays when it logs
        /// in again on a new channel.
        /// </summary>
        private object g_data_in = null;
        /// <summary>
        /// Receives the output and error text of those replayed logins; when a replay returns 1,
        /// the error text becomes the COMException message.
        /// </summary>
        private object g_data_out = null;
        private string g_Txterror = null;
        /// <summary>
        /// Host and port are kept so that InicializaServer can rebuild the channel to the same
        /// endpoint.
        /// </summary>
        private string g_host = null;
        private string g_port = null;

        public KNmHeemp() { }

        /// <summary>
        /// The catch blocks call this before they resend a failed request. A result of 1 throws.
        /// Any other result, including the 0 that ProgramLogin returns on a transport failure, lets
        /// the caller go on and resend on the new channel.
        /// </summary>
        private void InicializaServer()
        {
            Set_Appserver(g_host, g_port);
            if (this.ProgramLogin(g_data_in, out g_data_out, out g_Txterror) == 1)
                throw new COMException(g_Txterror);
        }

        /// <summary>
        /// Stores the values for later reconnects, aborts the previous channel and then opens a
        /// fresh one. Every later call goes through the channel created here.
        /// </summary>
        public void Set_Appserver(string host, string port)
        {
            g_host = host;
            g_port = port;
            // Abort rather than Close: it drops the old channel at once and does not throw when
            // that channel is faulted.
            if (com != null)
                ((IClientChannel)com).Abort();

            com = new KactusDiscovery.ServiceWrapper<ServiceReference.IAppServiceWCF>(host, port).Channel;

        }

        public object AS_ApplyUpdates(string ProviderName, object Delta, int MaxErrors, out int ErrorCount, ref object OwnerData)
        {

            // The time is taken before the call so that the timeout handler can tell how long the
            // failed call ran.
            DateTime sent = DateTime.UtcNow;
            try
            {
                object results = com.AS_ApplyUpdates(ProviderName, Delta, MaxErrors, out ErrorCount, ref OwnerData);
                // A null result is returned as DBNull.Value, which COM receives as a null variant
                // rather than an empty one.
                return (results == null ? DBNull.Value : results);
            }
            catch (FaultException e)
            {
                // This handler must stay before the CommunicationException one, because
                // FaultException derives from CommunicationException; if they were swapped, a
                // fault raised by the server would trigger a reconnect and a second apply.
                throw new COMException(e.Message);
            }
            catch (CommunicationException)
            {
                // The connection dropped, so the method logs in again on a new channel and sends
                // the same delta once more; the second call sits outside the try, so its failure
                // is not wrapped.
                InicializaServer();
                object results = com.AS_ApplyUpdates(ProviderName, Delta, MaxErrors, out ErrorCount, ref OwnerData);
                return (results == null ? DBNull.Value : results);
            }
            catch (TimeoutException e)
            {
                // A call that ran out its whole timeout may have been applied by the server, so it
                // is not sent again. Mono reports a closed connection as a timeout that comes
                // sooner, and that call is sent again after reconnecting.
                if (DateTime.UtcNow - sent >= ((IClientChannel)com).OperationTimeout)
                    throw new COMException(e.GetType().FullName + SessionExpiredMessage);
                // With an OperationTimeout of 60 s, a failure after 5 s reconnects and resends,
                // while one after 60 s throws the expired-session error.
                InicializaServer();
                object results = com.AS_ApplyUpdates(ProviderName, Delta, MaxErrors, out ErrorCount, ref OwnerData);
                return (results == null ? DBNull.Value : results);
            }
            catch (Exception e)
            {
                // Any other failure, such as a cast error, is wrapped with the exception type name
                // put directly in front of its message.
                throw new COMException(e.GetType().FullName + e.Message);
            }
        }

        public object AS_GetRecords(string ProviderName, int Count, out int RecsOut, int Options, string CommandText, ref object Params, ref object OwnerData)
        {
            // A null command text and a DBNull parameter both become empty strings, so the service
            // never receives null or DBNull here.
            if (CommandText == null)
                CommandText = "";

            if (Params is DBNull)
                Params = "";

            // The contract takes an array, so an array argument passes as it is and any single
            // value is wrapped: 5 becomes { 5 }, and DBNull, already turned into "", becomes { ""
            // }.
            object[] arrParams;
            if (Params is object[])
                arrParams = (object[])Params;
            else
            {
                arrParams = new object[1];
                arrParams[0] = Params;
            }

            try
            {
                object results = com.AS_GetRecords(ProviderName, Count, out RecsOut, Options, CommandText, ref arrParams, ref OwnerData);
                // After every successful call the caller's Params is reset to an empty string; the
                // array the service returns by ref is not passed back to COM.
                Params = "";
                return results;
            }
            catch (FaultException e)
            {
                throw new COMException(e.Message);
            }
            catch (CommunicationException)
            {
                InicializaServer();
                object results = com.AS_GetRecords(ProviderName, Count, out RecsOut, Options, CommandText, ref arrParams, ref OwnerData);
                Params = "";
                return results;
            }
            catch (TimeoutException)
            {
                // Unlike AS_ApplyUpdates, every timeout here reconnects and resends, without
                // checking how long the failed call ran.
                InicializaServer();
                object results = com.AS_GetRecords(ProviderName, Count, out RecsOut, Options, CommandText, ref arrParams, ref OwnerData);
                Params = "";
                return results;
            }
            catch (Exception e)
            {
                throw new COMException(e.GetType().FullName + e.Message);
            }
        }

        public object AS_DataRequest(string ProviderName, object Data)
        {

            object[] arrData;
            // A non-DBNull argument must already be an array; the cast runs outside the try, so
            // any other value reaches the caller as an unwrapped InvalidCastException.
            if (!(Data is DBNull))
                arrData = (object[])Data;
            else
            {
                arrData = new object[1];
                arrData[0] = "";
            }
            try
            {
                return com.AS_DataRequest(ProviderName, arrData);
            }
            catch (FaultException e)
            {
                throw new COMException(e.Message);
            }
            catch (CommunicationException)
            {
                // The method reconnects and resends once; a timeout, by contrast, is reported as
                // an expired session with no retry.
                InicializaServer();
                return com.AS_DataRequest(ProviderName, arrData);
            }
            catch (TimeoutException e)
            {
                throw new COMException(e.GetType().FullName + SessionExpiredMessage);
            }
            catch (Exception e)
            {
                throw new COMException(e.GetType().FullName + e.Message);
            }
        }

        public object AS_GetProviderNames()
        {
            try
            {
                // This follows the same recovery pattern as AS_DataRequest: one resend after a
                // dropped connection, and an expired-session error on timeout.
                return com.AS_GetProviderNames();
            }
            catch (FaultException e)
            {
                throw new COMException(e.Message);
            }
            catch (CommunicationException)
            {
                InicializaServer();
                return com.AS_GetProviderNames();
            }
            catch (TimeoutException e)
            {
                throw new COMException(e.GetType().FullName + SessionExpiredMessage);
            }
            catch (Exception e)
            {
                throw new COMException(e.GetType().FullName + e.Message);
            }
        }

        public object AS_GetParams(string ProviderName, ref object OwnerData)
        {
            try
            {
                // OwnerData passes through by ref, so the value the service returns reaches the
                // COM caller; after a reconnect, the resent call is the one that sets it.
                return com.AS_GetParams(ProviderName, ref OwnerData);
            }
            catch (FaultException e)
            {
                throw new COMException(e.Message);
            }
            catch (CommunicationException)
            {
                InicializaServer();
                return com.AS_GetParams(ProviderName, ref OwnerData);
            }
            catch (TimeoutException e)
            {
                throw new COMException(e.GetType().FullName + SessionExpiredMessage);
            }
            catch (Exception e)
            {
                throw new COMException(e.GetType().FullName + e.Message);
            }
        }

        public object AS_RowRequest(string ProviderName, object Row, int RequestType, ref object OwnerData)
        {
            try
            {
                // Row is sent exactly as received, with no DBNull or array conversion, unlike
                // AS_DataRequest.
                return com.AS_RowRequest(ProviderName, Row, RequestType, ref OwnerData);
            }
            catch (FaultException e)
            {
                throw new COMException(e.Message);
            }
            catch (CommunicationException)
            {
                InicializaServer();
                return com.AS_RowRequest(ProviderName, Row, RequestType, ref OwnerData);
            }
            catch (TimeoutException e)
            {
                throw new COMException(e.GetType().FullName + SessionExpiredMessage);
            }
            catch (Exception e)
            {
                throw new COMException(e.GetType().FullName + e.Message);
            }
        }

        public void AS_Execute(string ProviderName, string CommandText, ref object Params, ref object OwnerData)
        {
            try
            {
                // There is no reconnect here: a dropped connection is reported with its own
                // message, and the old channel stays in place until some other path replaces it.
                com.AS_Execute(ProviderName, CommandText, ref Params, ref OwnerData);
            }
            catch (FaultException e)
            {
                throw new COMException(e.Message);
            }
            catch (CommunicationException e)
            {
                throw new COMException(e.Message);
            }
            catch (TimeoutException e)
            {
                throw new COMException(e.GetType().FullName + SessionExpiredMessage);
            }
            catch (Exception e)
            {
                throw new COMException(e.GetType().FullName + e.Message);
            }
        }

        public int ProgramLogin(object p_data_in, out object p_data_out, out string p_txtError)
        {

            try
            {
                // The input is stored before the call, so even a login that fails becomes the
                // input that later reconnects replay.
                g_data_in = p_data_in;
                object[] pDataOUT;
                // The cast runs inside the try, so a non-array input comes back as a COMException
                // carrying the cast error's message.
                int pResult = com.ProgramLogin((object[])p_data_in, out pDataOUT, out p_txtError);
                p_data_out = pDataOUT;
                return pResult;
            }
            catch (FaultException e)
            {
                throw new COMException(e.Message);
            }
            catch (CommunicationException e)
            {
                // Transport failures do not throw here: the result is 0, the output is a boxed 0
                // and the message goes to p_txtError. InicializaServer throws only on 1, so it
                // carries on to its resend.
                p_data_out = 0;
                p_txtError = e.Message;
                return 0;
            }
            catch (TimeoutException e)
            {
                p_data_out = 0;
                p_txtError = e.Message;
                return 0;
            }
            catch (Exception e)
            {
                throw new COMException(e.Message);
            }
        }

        public int Generic(object pDataIN, out object pDataOUT)
        {

            object[] pArrParam;
            // DBNull becomes a one-element array holding an empty string; any other non-array
            // value fails the cast outside the try.
            if (pDataIN is DBNull)
            {
                pArrParam = new object[1];
                pArrParam[0] = "";
            }
            else
                pArrParam = (object[])pDataIN;

            try
            {
                object[] pdataOut;
                int pResult = com.Generic(pArrParam, out pdataOut);
                pDataOUT = pdataOut;
                return pResult;
            }
            catch (FaultException e)
            {
                throw new COMException(e.Message);
            }
            catch (CommunicationException e)
            {
                // There is no reconnect: both a dropped connection and a timeout report an expired
                // session.
                throw new COMException(e.GetType().FullName + SessionExpiredMessage);
            }
            catch (TimeoutException e)
            {
                throw new COMException(e.GetType().FullName + SessionExpiredMessage);
            }
            catch (Exception e)
            {
                throw new COMException(e.GetType().FullName + e.Message);
            }
        }

        public DateTime BuscarFechaServidor()
        {
            try
            {
                return com.BuscarFechaServidor();
            }
            catch (FaultException e)
            {
                throw new COMException(e.Message);
            }
            catch (CommunicationException e)
            {
                // From here on, the messages put two spaces between the exception type name and
                // the text.
                throw new COMException(e.GetType().FullName + "  " + SessionExpiredMessage);
            }
            catch (TimeoutException e)
            {
                throw new COMException(e.GetType().FullName + "  " + SessionExpiredMessage);
            }
            catch (Exception e)
            {
                throw new COMException(e.GetType().FullName + "  " + e.Message);
            }
        }

        public void ActualizarSalidas(string pStCodProg)
        {
            try
            {
                // This is a one-way update with no result; a failure is reported and never resent.
                com.ActualizarSalidas(pStCodProg);
            }
            catch (FaultException e)
            {
                throw new COMException(e.Message);
            }
            catch (CommunicationException e)
            {
                throw new COMException(e.GetType().FullName + "  " + SessionExpiredMessage);
            }
            catch (TimeoutException e)
            {
                throw new COMException(e.GetType().FullName + "  " + SessionExpiredMessage);
            }
            catch (Exception e)
            {
                throw new COMException(e.GetType().FullName + "  " + e.Message);
            }
        }

        public void BuscarPathProgramaArreglo(object pArrPrograma, string pStParams, string pStTipUsua, string pStCodUsua, out object pDataOUT)
        {
            try
            {
                object[] pDataOut;
                // The cast runs inside the try, so a non-array argument comes back as a
                // COMException whose text begins with the InvalidCastException type name.
                com.BuscarPathProgramaArreglo((object[])pArrPrograma, pStParams, pStTipUsua, pStCodUsua, out pDataOut);
                pDataOUT = pDataOut;
            }
            catch (FaultException e)
            {
                throw new COMException(e.Message);
            }
            catch (CommunicationException e)
            {
                throw new COMException(e.GetType().FullName + "  " + SessionExpiredMessage);
            }
            catch (TimeoutException e)
            {
                throw new COMException(e.GetType().FullName + "  " + SessionExpiredMessage);
            }
            catch (Exception e)
            {
                throw new COMException(e.GetType().FullName + "  " + e.Message);
            }
        }

        public int GenerarRMT(object pDataIN)
        {
            try
            {
                // The service's integer result is returned unchanged; as elsewhere, a failed call
                // is not retried.
                return com.GenerarRMT((object[])pDataIN);
            }
            catch (FaultException e)
            {
                throw new COMException(e.Message);
            }
            catch (CommunicationException e)
            {
                throw new COMException(e.GetType().FullName + "  " + SessionExpiredMessage);
            }
            catch (TimeoutException e)
            {
                throw new COMException(e.GetType().FullName + "  " + SessionExpiredMessage);
            }
            catch (Exception e)
            {
                throw new COMException(e.GetType().FullName + "  " + e.Message);
            }
        }

        public void AsignaEmpresa(object pDataIN)
        {
            try
            {
                // The array is passed on as it is; a dropped connection leaves the channel as it
                // was, so later calls may need Set_Appserver or a reconnecting method to recover.
                com.AsignaEmpresa((object[])pDataIN);
            }
            catch (FaultException e)
            {
                throw new COMException(e.Message);
            }
            catch (CommunicationException e)
            {
                throw new COMException(e.GetType().FullName + "  " + SessionExpiredMessage);
            }
            catch (TimeoutException e)
            {
                throw new COMException(e.GetType().FullName + "  " + SessionExpiredMessage);
            }
            catch (Exception e)
            {
                throw new COMException(e.GetType().FullName + "  " + e.Message);
            }
        }

        public int EjecutarSQL(object pDataIN, out object pDataOUT, out string pStError)
        {

            // This is the start time for the timeout check below, which is taken before the call
            // just as in AS_ApplyUpdates.
            DateTime sent = DateTime.UtcNow;
            try
            {
                object[] pDataOut;
                // The cast runs inside the try, so a non-array input becomes a COMException with
                // two spaces after the type name.
                int pResult = com.EjecutarSQL((object[])pDataIN, out pDataOut, out pStError);
                pDataOUT = pDataOut;
                return pResult;
            }
            catch (FaultException e)
            {
                throw new COMException(e.Message);
            }
            catch (CommunicationException)
            {
                // The second call is not guarded, so its failure reaches the caller unwrapped.
                InicializaServer();

                object[] pDataOut;
                int pResult = com.EjecutarSQL((object[])pDataIN, out pDataOut, out pStError);
                pDataOUT = pDataOut;
                return pResult;
            }
            catch (TimeoutException e)
            {
                // As in AS_ApplyUpdates, only a call that failed before its timeout ran out is sent
                // again.
                if (DateTime.UtcNow - sent >= ((IClientChannel)com).OperationTimeout)
                    throw new COMException(e.GetType().FullName + "  " + SessionExpiredMessage);
                // With an OperationTimeout of 30 s, a timeout reported after 2 s reconnects and
                // runs the statement again, while one after 30 s throws without a retry.
                InicializaServer();
                object[] pDataOut;
                int pResult = com.EjecutarSQL((object[])pDataIN, out pDataOut, out pStError);
                pDataOUT = pDataOut;
                return pResult;
            }
            catch (Exception e)
            {
                throw new COMException(e.GetType().FullName + "  " + e.Message);
            }
        }

        public void Dispose()
        {
            if (com != null)
            {
                // Calling Close on a faulted channel throws, so a faulted channel is aborted
                // instead; any other state gets an orderly Close, which can wait for the channel
                // to shut down.
                if (((IClientChannel)com).State == CommunicationState.Faulted)
                    ((IClientChannel)com).Abort();
                else
                    ((IClientChannel)com).Close();
            }
        }
    }
}
