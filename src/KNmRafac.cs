/*
 * Exposes a COM object that relays each call from a COM client to a remote WCF service over one
 * session channel held in com. Set_Appserver must run first to build that channel and remember the
 * server and port, and ProgramLogin then logs in and keeps its input so the session can be rebuilt
 * later. Each member converts COM-style arguments (DBNull, untyped objects) into the object[]
 * shapes the service contract expects, calls the service, and turns failures into COMException.
 * Several members rebuild the channel, replay the login and repeat the call once after a lost
 * connection. Dispose closes or aborts the channel.
 */
using System;
using System.Runtime.InteropServices;
using Midas;
using System.ServiceModel;
using KactusDiscovery;
using KNmRafacBD.ServiceReference;

namespace KNmRafacBD
{
    /// <summary>
    /// ProgId lets COM clients create the object by name, and AutoDual exposes a dual class
    /// interface so the members can be called through IDispatch as well as early-bound.
    /// </summary>
    [ProgId("KNmRafacBD.KNmRafac")]
    [ComVisible(true)]
    [Guid("E006C45C-EA13-43CE-A526-7F232536A960")]
    [ClassInterface(ClassInterfaceType.AutoDual)]
    public class KNmRafac : IKNmRafac, IAppServer, IDisposable
    {
        public KNmRafac()
        { }

        /// <summary>
        /// Session channel shared by every member. It is null until Set_Appserver runs and is
        /// replaced on each reconnect, so a call made before Set_Appserver fails with a
        /// NullReferenceException, which the member reports as a COMException.
        /// </summary>
        private IKNmRafacWCF com;

        /// <summary>
        /// Login input saved by ProgramLogin and replayed by InicializaServer. g_data_out and
        /// g_Txterror only receive the outputs of that replayed login.
        /// </summary>
        private object g_data_in;
        private object g_data_out;
        private string g_Txterror;
        /// <summary>
        /// Server and port saved by Set_Appserver so InicializaServer can build a new channel to
        /// the same endpoint.
        /// </summary>
        private string g_servidor;
        private string g_puerto;
        /// <summary>
        /// Text appended to the exception type name when a timeout, or in some members a lost
        /// connection, is reported instead of retried; it tells the user to sign in again after
        /// inactivity.
        /// </summary>
        private string Message = "El tiempo de inactividad ha sido superado, por favor ingrese nuevamente";
        
        /// <summary>
        /// Rebuilds the session after a transport failure: a fresh channel to the saved server and
        /// port, then the saved login replayed, because the new channel starts a new session. Only
        /// a login result of 1 raises a COMException carrying the service's error text;
        /// ProgramLogin turns a transport failure into 0, so the caller's retried call then runs on
        /// the new channel.
        /// </summary>
        private void InicializaServer()
        {
            Set_Appserver(g_servidor, g_puerto);

            if (ProgramLogin(g_data_in, out g_data_out, out g_Txterror) == 1)
                throw new COMException(g_Txterror);            
        }

        private void OnChannelFaulted(object sender, EventArgs e)
        {
        }

       
        #region IKNmRafac Members

        #region IAppServer Members
        /// <summary>
        /// Sends the update packet and maps a null result to DBNull.Value, so COM callers receive a
        /// variant null rather than a null reference.
        /// </summary>
        public object AS_ApplyUpdates(string ProviderName, object Delta, int MaxErrors, out int ErrorCount, ref object OwnerData)
        {
            try
            {                
                object aux = com.AS_ApplyUpdates(ProviderName, Delta, MaxErrors, out ErrorCount, ref OwnerData);
                return aux == null ? System.DBNull.Value : aux;
            }
            catch (FaultException exs)
            {                
                    // Faults raised by the service are reported and not retried. This catch must
                    // come before the CommunicationException one, because FaultException derives
                    // from it and would otherwise trigger a reconnect.
                    throw new COMException(exs.Message);               
            }
            catch (CommunicationException)
            {
                // After a lost connection the session is rebuilt and the call is made once more.
                // The retry runs inside the catch block, so an exception from it is not wrapped
                // and reaches the COM caller as thrown.
                InicializaServer();
                object aux = com.AS_ApplyUpdates(ProviderName, Delta, MaxErrors, out ErrorCount, ref OwnerData);
                return aux == null ? System.DBNull.Value : aux;
            }
            catch (TimeoutException)
            {
                InicializaServer();
                object aux = com.AS_ApplyUpdates(ProviderName, Delta, MaxErrors, out ErrorCount, ref OwnerData);
                return aux == null ? System.DBNull.Value : aux;
            }
            catch (Exception ex)
            {
                // Any other exception reaches COM as its full type name followed directly by its
                // message, with no separator.
                throw new COMException(ex.GetType().FullName + ex.Message);
            }
            
        }

        /// <summary>
        /// Normalises COM arguments before fetching records: the contract takes a non-null string
        /// and Params as object[] by ref.
        /// </summary>
        public object AS_GetRecords(string ProviderName, int Count, out int RecsOut, int Options, string CommandText, ref object Params, ref object OwnerData)
        {
            if (CommandText == null)
            {
                CommandText = "";
            }

            // DBNull becomes an empty string so the next step wraps it into a one-element array.
            if (Params is System.DBNull)
            {
                Params = "";
            }

            object[] oArrParams;

            // Arrays pass through and any other value is wrapped. For example, Params = 5 gives
            // {5}, and DBNull, already turned into "", gives {""}.
            if (Params is object[] && !(Params is System.DBNull))
            {
                oArrParams = (object[])Params;
            }
            else
            {
                oArrParams = new object[1];
                oArrParams[0] = Params;
            }

            try
            {
                object aux = com.AS_GetRecords(ProviderName, Count, out RecsOut, Options, CommandText, ref oArrParams, ref OwnerData);
                // The caller's Params is set to an empty string, not to the array returned through
                // ref, so values the service writes into the parameters never reach the COM side.
                Params = "";
                return aux;
            }
            catch (FaultException exs)
            {                
                    throw new COMException(exs.Message);                
            }
            catch (CommunicationException)
            {
                InicializaServer();
                object aux = com.AS_GetRecords(ProviderName, Count, out RecsOut, Options, CommandText, ref oArrParams, ref OwnerData);
                Params = "";
                return aux;
            }
            catch (TimeoutException)
            {
                InicializaServer();
                object aux = com.AS_GetRecords(ProviderName, Count, out RecsOut, Options, CommandText, ref oArrParams, ref OwnerData);
                Params = "";
                return aux;
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + ex.Message);
            }
           
        }

        public object AS_DataRequest(string ProviderName, object Data)
        {
            object[] odatatmp;

            // Any value other than DBNull must already be an object[]. This cast runs before the
            // try, so a mismatch raises InvalidCastException rather than COMException.
            if (!(Data is System.DBNull))
                odatatmp = (object[])Data;
            else
            {
                // DBNull is sent as a one-element array holding an empty string, because the
                // contract takes object[].
                odatatmp = new object[1];
                odatatmp[0] = "";
            }

            try
            {
                return com.AS_DataRequest(ProviderName,odatatmp);
            }
            catch (FaultException exs)
            {                
                    throw new COMException(exs.Message);                
            }
            catch (CommunicationException)
            {
                InicializaServer();
                return com.AS_DataRequest(ProviderName, odatatmp);
            }
            catch (TimeoutException ex)
            {
                // Unlike AS_ApplyUpdates and AS_GetRecords, a timeout here is not retried; the
                // caller gets the type name directly followed by Message.
                throw new COMException(ex.GetType().FullName + Message);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + ex.Message);
            }
             
        }

        public object AS_GetProviderNames()
        {
            try
            {
                return com.AS_GetProviderNames();
            }
            catch (FaultException exs)
            {                 
                    throw new COMException(exs.Message);                
            }
            catch (CommunicationException)
            {
                // A lost connection is retried once on a rebuilt session, as in AS_DataRequest,
                // while timeouts are reported with Message.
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

        public object AS_GetParams(string ProviderName, ref object OwnerData)
        {
            try
            {
                // OwnerData is passed by ref, so whatever the service writes back reaches the COM
                // caller.
                return com.AS_GetParams(ProviderName, ref OwnerData);
            }
            catch (FaultException exs)
            {                 
                    throw new COMException(exs.Message);                
            }
            catch (CommunicationException)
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

        public object AS_RowRequest(string ProviderName, object Row, int RequestType, ref object OwnerData)
        {
            try
            {
                return com.AS_RowRequest(ProviderName, Row, RequestType, ref OwnerData);
            }
            catch (FaultException exs)
            {                
                    throw new COMException(exs.Message);                
            }
            catch (CommunicationException)
            {                
                // A lost connection is retried once on a rebuilt session; OwnerData is passed by
                // ref on both attempts.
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
        /// The only IAppServer member with no retry at all: a lost connection is reported with just
        /// its exception message, and Params and OwnerData come back by ref as the service left
        /// them.
        /// </summary>
        public void AS_Execute(string ProviderName, string CommandText, ref object Params, ref object OwnerData)
        {
            try
            {                
                com.AS_Execute(ProviderName, CommandText, ref Params, ref OwnerData);
            }
            catch (FaultException exs)
            {                
                    throw new COMException(exs.Message);                
            }
            catch (CommunicationException cex)
            {                
                    throw new COMException(cex.Message);               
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
        #endregion

        #region IKNmRafac Members

        public void Set_Appserver(string valueA, string valueB)
        {
            ///Guardo valores para re-conectar si se cayera......
            g_servidor = valueA;
            g_puerto = valueB;
            // Any previous channel is aborted, since it may already be broken, so its connection and
            // session end before it is replaced.
            if (com != null)
                ((IClientChannel)com).Abort();
            // The new channel starts a new session, so a login made on the old one does not carry
            // over; InicializaServer therefore follows this call with ProgramLogin.
            com = new ServiceWrapper<IKNmRafacWCF>(valueA, valueB).Channel;
         }

        public int ProgramLogin(object p_data_in, out object p_data_out, out string p_txtError)
        {            
            try
            {
                // Saved before the cast so InicializaServer can replay this login on a new
                // session. It is kept even when the login fails.
                g_data_in = p_data_in;
                // The input must be an object[]. Another type raises InvalidCastException, which
                // is reported as a COMException with its message only.
                object[] oArr = (object[])p_data_in;
                object[] oArrR;
                int resultado = com.ProgramLogin(oArr, out oArrR, out p_txtError);
                p_data_out = oArrR;
                return resultado;
            }
            catch (FaultException exs)
            {                
                    throw new COMException(exs.Message);                
            }
            catch (CommunicationException cex)
            {
                // A lost connection or timeout does not throw. The caller gets 0, the integer 0 as
                // data and the exception text as the error, so a 0 return alone does not separate
                // a transport failure from a service result of 0.
                p_data_out = 0;
                p_txtError = cex.Message;
                return 0;                
            }
            catch (TimeoutException tex)
            {
                p_data_out = 0;
                p_txtError =   tex.Message;
                return 0;                
            }
            catch (Exception ex)
            {
                throw new COMException(ex.Message);
            }               
        }

        public int Generic(object pDataIN, out object pDataOUT)
        {
            object[] odatatmp;

            // DBNull is sent as {""}; any other value is cast to object[] outside the try, so a
            // wrong type raises InvalidCastException unwrapped.
            if (pDataIN is System.DBNull)
            {                
                odatatmp = new object[1];
                odatatmp[0] = "";
            }
            else
                odatatmp = (object[])pDataIN;

            try
            {
                object[] oArrR;
                int resultado = com.Generic(odatatmp, out oArrR);
                pDataOUT = oArrR;
                return resultado;
            }
            catch (FaultException exs)
            {                
                throw new COMException(exs.Message);                
            }
            catch (CommunicationException cex)
            {               
                // No retry here: both a lost connection and a timeout are reported as the type
                // name followed by Message.
                throw new COMException(cex.GetType().FullName + Message);                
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

        public DateTime BuscarFechaServidor()
        {            
            try
            {
                return com.BuscarFechaServidor();
            }
            catch (FaultException exs)
            {                
                    throw new COMException(exs.Message);               
            }
            catch (CommunicationException cex)
            {                
                // No retry: connection loss and timeouts are reported as the type name, two spaces
                // and Message. The members down to AsignaEmpresa report errors in the same form.
                throw new COMException(cex.GetType().FullName + "  " + Message);                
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

        public void ActualizarSalidas(string pStCodProg)
        {
            //Objeto para conectar con el wcf, actualizar salidas.

            try
            {
                com.ActualizarSalidas(pStCodProg);
            }
            catch (FaultException exs)
            {                
                throw new COMException(exs.Message);                
            }
            catch (CommunicationException cex)
            {                
                throw new COMException(cex.GetType().FullName + "  " + Message);                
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

        public void BuscarPathProgramaArreglo(object pArrPrograma, string pStParams, string pStTipUsua, string pStCodUsua, out object pDataOUT)
        {            
            try
            {
                // pArrPrograma must be an object[]. The cast is inside the try, so a wrong type
                // surfaces as a COMException naming InvalidCastException.
                object[] oArrPrograma = (object[])pArrPrograma;
                object[] oArrSalida;

                com.BuscarPathProgramaArreglo(oArrPrograma, pStParams, pStTipUsua, pStCodUsua, out oArrSalida);
                // pDataOUT is set only on success; each failure path throws instead of returning.
                pDataOUT = oArrSalida;       
            }
            catch (FaultException exs)
            {                
                throw new COMException(exs.Message);                
            }
            catch (CommunicationException cex)
            {                
                throw new COMException(cex.GetType().FullName + "  " + Message);                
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

        public int GenerarRMT(object pDataIN)
        {            
            try
            {
                object[] oArrParams = (object[])pDataIN;
                // The service's integer result is returned unchanged to the COM caller.
                return com.GenerarRMT(oArrParams);
            }
            catch (FaultException exs)
            {                
                throw new COMException(exs.Message);                
            }
            catch (CommunicationException cex)
            {                
                throw new COMException(cex.GetType().FullName + "  " + Message);                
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

        public void AsignaEmpresa(object pDataIN)
        {            
            try
            {
                // The cast sits inside the try, so a non-array input reaches COM as a COMException
                // naming InvalidCastException.
                object[] oArrParams = (object[])pDataIN;
                com.AsignaEmpresa(oArrParams);
            }
            catch (FaultException exs)
            {                
                throw new COMException(exs.Message);                
            }
            catch (CommunicationException cex)
            {                
                throw new COMException(cex.GetType().FullName + "  " + Message);                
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

        public int EjecutarSQL(object pDataIN, out object pDataOUT, out string pStError)
        {            
            try
            {
                // The cast is inside the try, so a non-array input reaches the final catch and is
                // reported with its type name.
                object[] oArrParams = (object[])pDataIN;
                object[] oArrSalida;
                int resultado = com.EjecutarSQL(oArrParams, out oArrSalida, out pStError);
                pDataOUT = oArrSalida;
                return resultado;
            }
            catch (FaultException exs)
            {                
                    throw new COMException(exs.Message);                
            }
            catch (CommunicationException)
            {
                // Unlike the other IKNmRafac members, a lost connection or timeout rebuilds the
                // session and runs the request once more, recasting pDataIN. A failure in that
                // retry propagates unwrapped.
                InicializaServer();
                object[] oArrParams = (object[])pDataIN;
                object[] oArrSalida;
                int resultado = com.EjecutarSQL(oArrParams, out oArrSalida, out pStError);
                pDataOUT = oArrSalida;
                return resultado;
            }
            catch (TimeoutException)
            {
                InicializaServer();
                object[] oArrParams = (object[])pDataIN;
                object[] oArrSalida;
                int resultado = com.EjecutarSQL(oArrParams, out oArrSalida, out pStError);
                pDataOUT = oArrSalida;
                return resultado;
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + ex.Message);
            }           
        }

        #endregion

        #region IDisposable Members

        public void Dispose()
        {
            if (com != null)
            {
                // A faulted channel is aborted because Close on a faulted WCF channel throws;
                // otherwise Close ends the session gracefully.
                if (((IClientChannel)com).State == CommunicationState.Faulted)
                {
                    ((IClientChannel)com).Abort();
                }
                else
                {
                    ((IClientChannel)com).Close();
                }
            }
        }

        #endregion          
   }
}
