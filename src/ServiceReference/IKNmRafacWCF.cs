/*
 * Defines the WCF service contract spoken by KNmRafac's channel, with one request-reply operation
 * for each member it forwards, each identified by action names under the contract namespace.
 * SessionMode.Required ties every call on one channel to a single server session, which is why a
 * rebuilt channel has to log in again. Parameters typed object or object[] carry untyped COM data,
 * and the object[] known-type attributes let such values be serialized as object arrays.
 */
namespace KNmRafacBD.ServiceReference {
    using System;
    
    
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ServiceModel.ServiceContractAttribute(Namespace="http://kactus", ConfigurationName="ServiceReference.IKNmRafacWCF", SessionMode=System.ServiceModel.SessionMode.Required)]
    public interface IKNmRafacWCF {
        
        [System.ServiceModel.OperationContractAttribute(Action="http://kactus/IKNmRafacWCF/AS_ApplyUpdates", ReplyAction="http://kactus/IKNmRafacWCF/AS_ApplyUpdatesResponse")]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(object[]))]
        object AS_ApplyUpdates(string ProviderName, object Delta, int MaxErrors, out int ErrorCount, ref object OwnerData);
        
        /// <summary>
        /// Params is object[] by ref here, which is why KNmRafac wraps a scalar parameter into a
        /// one-element array before calling.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action="http://kactus/IKNmRafacWCF/AS_GetRecords", ReplyAction="http://kactus/IKNmRafacWCF/AS_GetRecordsResponse")]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(object[]))]
        object AS_GetRecords(string ProviderName, int Count, out int RecsOut, int Options, string CommandText, ref object[] Params, ref object OwnerData);
        
        /// <summary>
        /// Data is typed object[] rather than object, so the COM side has to supply an array or
        /// DBNull, which KNmRafac replaces with {""}.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action="http://kactus/IKNmRafacWCF/AS_DataRequest", ReplyAction="http://kactus/IKNmRafacWCF/AS_DataRequestResponse")]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(object[]))]
        object AS_DataRequest(string ProviderName, object[] Data);
        
        /// <summary>
        /// Unlike the other operations with object-typed data, this one declares no object[] known
        /// type.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action="http://kactus/IKNmRafacWCF/AS_GetProviderNames", ReplyAction="http://kactus/IKNmRafacWCF/AS_GetProviderNamesResponse")]
        object AS_GetProviderNames();
        
        [System.ServiceModel.OperationContractAttribute(Action="http://kactus/IKNmRafacWCF/AS_GetParams", ReplyAction="http://kactus/IKNmRafacWCF/AS_GetParamsResponse")]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(object[]))]
        object AS_GetParams(string ProviderName, ref object OwnerData);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://kactus/IKNmRafacWCF/AS_RowRequest", ReplyAction="http://kactus/IKNmRafacWCF/AS_RowRequestResponse")]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(object[]))]
        object AS_RowRequest(string ProviderName, object Row, int RequestType, ref object OwnerData);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://kactus/IKNmRafacWCF/AS_Execute", ReplyAction="http://kactus/IKNmRafacWCF/AS_ExecuteResponse")]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(object[]))]
        void AS_Execute(string ProviderName, string CommandText, ref object Params, ref object OwnerData);
        
        /// <summary>
        /// Returns an integer status with the output array and error text as out values.
        /// InicializaServer treats a status of 1 as a failed login.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action="http://kactus/IKNmRafacWCF/ProgramLogin", ReplyAction="http://kactus/IKNmRafacWCF/ProgramLoginResponse")]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(object[]))]
        int ProgramLogin(object[] pDataIN, out object[] pDataOUT, out string pStError);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://kactus/IKNmRafacWCF/Generic", ReplyAction="http://kactus/IKNmRafacWCF/GenericResponse")]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(object[]))]
        int Generic(object[] pDataIN, out object[] pDataOUT);
        
        /// <summary>
        /// Takes no arguments and returns the server's date and time.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action="http://kactus/IKNmRafacWCF/BuscarFechaServidor", ReplyAction="http://kactus/IKNmRafacWCF/BuscarFechaServidorResponse")]
        System.DateTime BuscarFechaServidor();
        
        [System.ServiceModel.OperationContractAttribute(Action="http://kactus/IKNmRafacWCF/ActualizarSalidas", ReplyAction="http://kactus/IKNmRafacWCF/ActualizarSalidasResponse")]
        void ActualizarSalidas(string pStCodProg);
        
        /// <summary>
        /// Returns nothing directly; its result comes back only through the out array.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action="http://kactus/IKNmRafacWCF/BuscarPathProgramaArreglo", ReplyAction="http://kactus/IKNmRafacWCF/BuscarPathProgramaArregloResponse")]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(object[]))]
        void BuscarPathProgramaArreglo(object[] pArrPrograma, string pStParams, string pStTipUsua, string pStCodUsua, out object[] pDataOUT);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://kactus/IKNmRafacWCF/GenerarRMT", ReplyAction="http://kactus/IKNmRafacWCF/GenerarRMTResponse")]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(object[]))]
        int GenerarRMT(object[] pDataIN);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://kactus/IKNmRafacWCF/AsignaEmpresa", ReplyAction="http://kactus/IKNmRafacWCF/AsignaEmpresaResponse")]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(object[]))]
        void AsignaEmpresa(object[] pDataIN);

        /// <summary>
        /// Has the same shape as ProgramLogin: a status, an output array and error text. KNmRafac
        /// repeats this call after rebuilding the session.
        /// </summary>
        [System.ServiceModel.OperationContractAttribute(Action = "http://kactus/IKNmRafacWCF/EjecutarSQL", ReplyAction = "http://kactus/IKNmRafacWCF/EjecutarSQLResponse")]
        [System.ServiceModel.ServiceKnownTypeAttribute(typeof(object[]))]
        int EjecutarSQL(object[] pDataIN, out object[] pDataOUT, out string pStError);
    }
}
