/*
 * Exposes a remote WCF session service to COM clients, including as a Midas IAppServer, by
 * forwarding every call to the channel held in com and turning WCF failures into COMException.
 * Set_Appserver must run first, since it creates the channel and records the host and port.
 * ProgramLogin keeps its input so that InicializaServer can rebuild the channel and log in again.
 * Several methods reconnect this way after a lost connection and repeat the call once, while the
 * rest only report the failure.
 */
using System;
using KNmResfaBD.ServiceReference;
using System.Runtime.InteropServices;

namespace KNmResfaBD
{
    /// <summary>
    /// AutoDual gives COM clients a class interface for both early and late binding, and the ProgId
    /// lets them create the object by name.
    /// </summary>
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.AutoDual)]
    [Guid("39B36D53-CB73-40F6-9800-6F1E725E8B45")]
    [ProgId("KNmResfaBD.KNmResfa")]
    public class KNmResfa : IKNmResfa, Midas.IAppServer, IDisposable
    {
        /// <summary>
        /// Session channel to the service. It is null until Set_Appserver runs and is replaced each
        /// time it runs, so every forwarded call depends on that call having been made.
        /// </summary>
        private IKNmResfaWCF com;

        /// <summary>
        /// Last input handed to ProgramLogin, replayed by InicializaServer to log the new channel
        /// in again; it is stored even when the login fails.
        /// </summary>
        private object g_data_in;
        /// <summary>
        /// Output and error text of the replayed login; InicializaServer reads only the error text,
        /// to build its exception.
        /// </summary>
        private object g_data_out;
        private string g_Txterror;
        /// <summary>
        /// Endpoint values from the last Set_Appserver call, reused by InicializaServer to build a
        /// replacement channel.
        /// </summary>
        private string g_host;
        private string g_port;
        /// <summary>
        /// User text appended to the exception type name when a call times out or, in some methods,
        /// loses its connection.
        /// </summary>
        private string Message = "El tiempo de inactividad ha sido superado, por favor ingrese nuevamente";

        /// <summary>
        /// No channel is created here; until Set_Appserver is called, a forwarded call fails with a
        /// NullReferenceException that the catch-all handlers turn into a COMException.
        /// </summary>
        public KNmResfa() { }

        /// <summary>
        /// Rebuilds the channel from the stored host and port, then repeats the last login. Only a
        /// result of 1 throws; ProgramLogin returns 0 on a communication failure or timeout, so
        /// those outcomes do not throw here and the caller's repeated call goes ahead on the new
        /// channel.
        /// </summary>
        private void InicializaServer()
        {
            Set_Appserver(g_host, g_port);

            if (this.ProgramLogin(g_data_in, out g_data_out, out g_Txterror) == 1)
                throw new COMException(g_Txterror);
        }


        /// <summary>
        /// Stores the endpoint for later reconnection, then swaps in a new channel;
        /// InicializaServer calls it again with the stored values.
        /// </summary>
        public void Set_Appserver(string valueA, string valueB)
        {
            g_host = valueA;
            g_port = valueB;
            // The old channel, often faulted, is aborted before it is replaced.
            if (com != null)
                ((System.ServiceModel.IClientChannel)com).Abort();
            com = new KactusDiscovery.ServiceWrapper<IKNmResfaWCF>(valueA, valueB).Channel;
        }

        private void OnChannelFaulted(object sender, EventArgs e)
        {

        }
        #region Server Interface

        //Interface de comunicaciones
        public object AS_ApplyUpdates(string ProviderName, object Delta, int MaxErrors, out int ErrorCount, ref object OwnerData)
        {
            object RES;

            // FaultException is caught first because WCF derives it from CommunicationException;
            // in the other order, server faults would trigger a reconnect instead of being
            // reported.
            try
            {
                RES = com.AS_ApplyUpdates(ProviderName, Delta, MaxErrors, out ErrorCount, ref OwnerData);

                // A null result is returned as DBNull.Value, which COM interop marshals as a null
                // variant rather than an empty reference.
                if (RES == null)
                    return DBNull.Value;
                else
                    return RES;
            }
            catch (System.ServiceModel.FaultException e)
            {
                throw new COMException(e.Message);
            }
            catch (System.ServiceModel.CommunicationException)
            {
                // On a lost connection the channel is rebuilt and the update repeated once; this
                // second call is outside the try, so its exceptions reach the caller as thrown,
                // not as COMException.
                this.InicializaServer();
                RES = com.AS_ApplyUpdates(ProviderName, Delta, MaxErrors, out ErrorCount, ref OwnerData);
                if (RES == null)
                    return DBNull.Value;
                else
                    return RES;
            }
            catch (TimeoutException e)
            {
                // A timeout is not retried: the server may already have applied the updates.
                throw new COMException(e.GetType().FullName + Message);
            }
            catch (Exception e)
            {
                // Any other exception becomes a COMException whose text is the exception type name
                // followed directly by its message, with no separator.
                throw new COMException(e.GetType().FullName + e.Message);
            }
        }

        /// <summary>
        /// Adapts COM values to the contract's object[] parameters and forwards the request. Unlike
        /// AS_ApplyUpdates, it reconnects and retries once on both communication failures and
        /// timeouts.
        /// </summary>
        public object AS_GetRecords(string ProviderName, int Count, out int RecsOut, int Options, string CommandText, ref object Params, ref object OwnerData)
        {
            if (CommandText == null)
                CommandText = "";

            // A DBNull Params is first turned into an empty string, so it ends up as the single
            // element of the wrapped array below.
            if (Params is DBNull)
                Params = "";

            object[] Parameter;

            // Arrays are passed as they are and any other value is wrapped: Params of 5 becomes {
            // 5 }, and DBNull, already replaced by "", becomes { "" }.
            if ((Params is object[]) && !(Params is DBNull))
                Parameter = (object[])Params;
            else
            {
                Parameter = new object[1];
                Parameter[0] = Params;
            }

            object RES;
            try
            {
                RES = com.AS_GetRecords(ProviderName, Count, out RecsOut, Options, CommandText, ref Parameter, ref OwnerData);
                // Params is handed back to the caller as an empty string; whatever the server
                // writes into Parameter is not copied back into it.
                Params = "";

                return RES;  // Le pasamos el Resultado
            }
            catch (System.ServiceModel.FaultException e)
            {
                throw new COMException(e.Message);

            }
            catch (System.ServiceModel.CommunicationException)
            {
                this.InicializaServer();
                RES = com.AS_GetRecords(ProviderName, Count, out RecsOut, Options, CommandText, ref Parameter, ref OwnerData);
                Params = "";
                return RES;

            }
            catch (TimeoutException)
            {
                this.InicializaServer();
                RES = com.AS_GetRecords(ProviderName, Count, out RecsOut, Options, CommandText, ref Parameter, ref OwnerData);
                Params = "";
                return RES;
            }
            catch (Exception e)
            {
                throw new COMException(e.GetType().FullName + e.Message);
            }
        }

        /// <summary>
        /// Data must be DBNull or an object[]. The cast runs before the try, so any other value
        /// throws an InvalidCastException that this method's handlers do not catch, and DBNull is
        /// sent as { "" }.
        /// </summary>
        public object AS_DataRequest(string ProviderName, object Data)
        {
            object[] Parameter;

            if (!(Data is DBNull))
                Parameter = (object[])Data;
            else
            {
                Parameter = new object[1];
                Parameter[0] = "";
            }
            try
            {
                return com.AS_DataRequest(ProviderName, Parameter);
            }
            catch (System.ServiceModel.FaultException e)
            {
                throw new COMException(e.Message);
            }
            catch (System.ServiceModel.CommunicationException)
            {
                this.InicializaServer();
                return com.AS_DataRequest(ProviderName, Parameter);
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
        /// Follows the same pattern as AS_DataRequest without argument handling: it reconnects and
        /// retries once on a communication failure, and reports faults and timeouts.
        /// </summary>
        public object AS_GetProviderNames()
        {
            try
            {
                return com.AS_GetProviderNames();
            }
            catch (System.ServiceModel.FaultException e)
            {
                throw new COMException(e.Message);
            }
            catch (System.ServiceModel.CommunicationException)
            {
                this.InicializaServer();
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
        public object AS_GetParams(string ProviderName, ref object OwnerData)
        {
            try
            {
                return com.AS_GetParams(ProviderName, ref OwnerData);
            }
            catch (System.ServiceModel.FaultException e)
            {
                throw new COMException(e.Message);
            }
            catch (System.ServiceModel.CommunicationException)
            {
                this.InicializaServer();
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
        /// Row is forwarded unchanged, with the same reconnect-once handling as the methods above.
        /// </summary>
        public object AS_RowRequest(string ProviderName, object Row, int RequestType, ref object OwnerData)
        {
            try
            {
                return com.AS_RowRequest(ProviderName, Row, RequestType, ref OwnerData);
            }
            catch (System.ServiceModel.FaultException e)
            {
                throw new COMException(e.Message);
            }
            catch (System.ServiceModel.CommunicationException)
            {
                this.InicializaServer();
                return com.AS_RowRequest(ProviderName, Row, RequestType, ref OwnerData);
            }
            catch (TimeoutException e)
            {
                throw new COMException(e.GetType().FullName + this.Message);
            }
            catch (Exception e)
            {
                throw new COMException(e.GetType().FullName + e.Message);
            }
        }
        /// <summary>
        /// Unlike the other AS_ members, a communication failure is not retried here; it becomes a
        /// COMException with the plain WCF message.
        /// </summary>
        public void AS_Execute(string ProviderName, string CommandText, ref object Params, ref object OwnerData)
        {
            try
            {
                com.AS_Execute(ProviderName, CommandText, ref Params, ref OwnerData);
            }
            catch (System.ServiceModel.FaultException e)
            {
                throw new COMException(e.Message);
            }
            catch (System.ServiceModel.CommunicationException e)
            {
                throw new COMException(e.Message);
            }
            catch (TimeoutException e)
            {
                throw new COMException(e.GetType().FullName + this.Message);
            }
            catch (Exception e)
            {
                throw new COMException(e.GetType().FullName + e.Message);
            }
        }

        /// <summary>
        /// Logs the channel in and returns the service's result code. The input is stored before
        /// anything else so that InicializaServer can replay it, even if the cast or the call then
        /// fails.
        /// </summary>
        public int ProgramLogin(Object p_data_in, out Object p_data_out, out string p_txtError)
        {
            try
            {
                g_data_in = p_data_in;

                // p_data_in must be an object[]; any other type throws an InvalidCastException,
                // which the last handler reports as a COMException.
                Object[] ParamEntr = (Object[])p_data_in; object[] ParamSalida;

                int RES = com.ProgramLogin(ParamEntr, out ParamSalida, out p_txtError);
                p_data_out = ParamSalida;
                return RES;
            }
            catch (System.ServiceModel.FaultException e)
            {
                throw new COMException(e.Message);
            }
            catch (System.ServiceModel.CommunicationException CE)
            {
                // A lost connection or timeout is reported as a result of 0, with p_data_out set
                // to a boxed 0 and the WCF message as the error text, rather than thrown.
                p_data_out = 0;
                p_txtError = CE.Message;
                return 0;
            }
            catch (TimeoutException TE)
            {
                p_data_out = 0;
                p_txtError = TE.Message;
                return 0;
            }
            catch (Exception e)
            {
                // Unlike most handlers here, only the message is used, without the type name.
                throw new COMException(e.Message);
            }
        }

        /// <summary>
        /// Forwards a generic request with no reconnection, so every WCF failure becomes a
        /// COMException. DBNull input is sent as { "" }, and any other non-array input fails its
        /// cast before the try.
        /// </summary>
        public int Generic(Object pDataIN, out Object pDataOUT)
        {
            object[] ParamEntr;

            if (pDataIN is System.DBNull)
            {
                ParamEntr = new object[1];
                ParamEntr[0] = "";
            }
            else
                ParamEntr = (Object[])pDataIN;

            try
            {
                object[] ParamSalida;

                int RES = com.Generic(ParamEntr, out ParamSalida);
                pDataOUT = ParamSalida;
                return RES;
            }
            catch (System.ServiceModel.FaultException e)
            {
                throw new COMException(e.Message);
            }
            catch (System.ServiceModel.CommunicationException CE)
            {
                throw new COMException(CE.GetType().FullName + this.Message);
            }
            catch (TimeoutException TE)
            {
                throw new COMException(TE.GetType().FullName + this.Message);
            }
            catch (Exception e)
            {
                throw new COMException(e.GetType().FullName + e.Message);
            }

        }

        /// <summary>
        /// Returns the server's clock value without retrying on failure; from here on, the type
        /// name and message are separated by two spaces.
        /// </summary>
        public DateTime BuscarFechaServidor()
        {
            try
            {
                return com.BuscarFechaServidor();
            }
            catch (System.ServiceModel.FaultException e)
            {
                throw new COMException(e.Message);
            }
            catch (System.ServiceModel.CommunicationException CE)
            {
                throw new COMException(CE.GetType().FullName + "  " + this.Message);
            }
            catch (TimeoutException TE)
            {
                throw new COMException(TE.GetType().FullName + "  " + this.Message);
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

                com.ActualizarSalidas(pStCodProg);
            }
            catch (System.ServiceModel.FaultException e)
            {
                throw new COMException(e.Message);
            }
            catch (System.ServiceModel.CommunicationException CE)
            {
                throw new COMException(CE.GetType().FullName + "  " + this.Message);
            }
            catch (TimeoutException TE)
            {
                throw new COMException(TE.GetType().FullName + "  " + this.Message);
            }
            catch (Exception e)
            {
                throw new COMException(e.GetType().FullName + "  " + e.Message);
            }
        }

        /// <summary>
        /// The cast sits inside the try, so a non-array pArrPrograma ends up as a COMException
        /// through the last handler, unlike in Generic.
        /// </summary>
        public void BuscarPathProgramaArreglo(object pArrPrograma, string pStParams, string pStTipUsua, string pStCodUsua, out Object pDataOUT)
        {
            try
            {
                object[] pArregloPrograma = (object[])pArrPrograma;
                object[] ParamSalida;
                com.BuscarPathProgramaArreglo(pArregloPrograma, pStParams, pStTipUsua, pStCodUsua, out ParamSalida);
                pDataOUT = ParamSalida;
            }
            catch (System.ServiceModel.FaultException e)
            {
                throw new COMException(e.Message);

            }
            catch (System.ServiceModel.CommunicationException CE)
            {
                throw new COMException(CE.GetType().FullName + "  " + this.Message);

            }
            catch (TimeoutException TE)
            {
                throw new COMException(TE.GetType().FullName + "  " + this.Message);

            }
            catch (Exception e)
            {
                throw new COMException(e.GetType().FullName + "  " + e.Message);
            }
        }

        /// <summary>
        /// Sends the input array and returns the service's integer result, with no reconnection.
        /// </summary>
        public int GenerarRMT(object pDataIN)
        {
            try
            {
                object[] ParamEntr = (Object[])pDataIN;

                return com.GenerarRMT(ParamEntr);
            }
            catch (System.ServiceModel.FaultException e)
            {
                throw new COMException(e.Message);

            }
            catch (System.ServiceModel.CommunicationException CE)
            {
                throw new COMException(CE.GetType().FullName + "  " + this.Message);

            }
            catch (TimeoutException TE)
            {
                throw new COMException(TE.GetType().FullName + "  " + this.Message);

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
                object[] ParamEntr = (Object[])pDataIN;

                com.AsignaEmpresa(ParamEntr);
            }
            catch (System.ServiceModel.FaultException e)
            {
                throw new COMException(e.Message);
            }
            catch (System.ServiceModel.CommunicationException CE)
            {
                throw new COMException(CE.GetType().FullName + "  " + this.Message);
            }
            catch (TimeoutException TE)
            {
                throw new COMException(TE.GetType().FullName + "  " + this.Message);
            }
            catch (Exception e)
            {
                throw new COMException(e.GetType().FullName + "  " + e.Message);
            }
        }

        /// <summary>
        /// Runs the request and returns the service's result code along with the output array and
        /// error text; a lost connection or timeout triggers InicializaServer and one repeat.
        /// </summary>
        public int EjecutarSQL(object pDataIN, out object pDataOUT, out string pStError)
        {
            try
            {
                object[] ParamEntr = (Object[])pDataIN;
                object[] ParamSalida;

                int RES = com.EjecutarSQL(ParamEntr, out ParamSalida, out pStError);

                pDataOUT = ParamSalida;
                return RES;
            }
            catch (System.ServiceModel.FaultException e)
            {
                throw new COMException(e.Message);

            }
            catch (System.ServiceModel.CommunicationException)
            {
                // The try block's locals are out of scope here, so the cast and output variable
                // are declared again for the repeated call, which runs outside any handler.
                this.InicializaServer();

                object[] ParamEntr = (Object[])pDataIN;
                object[] ParamSalida;

                int RES = com.EjecutarSQL(ParamEntr, out ParamSalida, out pStError);

                pDataOUT = ParamSalida;
                return RES;
            }
            catch (TimeoutException)
            {
                // Timeouts take the same path as lost connections: reconnect, then send the
                // request once more.
                this.InicializaServer();
                object[] ParamEntr = (Object[])pDataIN;
                object[] ParamSalida;

                int RES = com.EjecutarSQL(ParamEntr, out ParamSalida, out pStError);

                pDataOUT = ParamSalida;
                return RES;
            }
            catch (Exception e)
            {
                throw new COMException(e.GetType().FullName + "  " + e.Message);
            }
        }
        #endregion

        /// <summary>
        /// Closing a faulted WCF channel throws, so a faulted channel is aborted instead and a
        /// healthy one is closed gracefully; nothing happens if Set_Appserver was never called.
        /// </summary>
        public void Dispose()
        {
            if (com != null)
            {
                if (((System.ServiceModel.IClientChannel)com).State == System.ServiceModel.CommunicationState.Faulted)
                    ((System.ServiceModel.IClientChannel)com).Abort();
                else
                    ((System.ServiceModel.IClientChannel)com).Close();
            }
        }
    }
}
