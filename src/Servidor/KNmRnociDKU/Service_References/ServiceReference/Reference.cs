using System;
using System.CodeDom.Compiler;
using System.ServiceModel;

namespace KNmRnociBD.ServiceReference
{
    [GeneratedCode("System.ServiceModel", "4.0.0.0")]
    [ServiceContract(Namespace = "http://kactus", ConfigurationName = "ServiceReference.IKNmRnociWCF", SessionMode = SessionMode.Required)]
    public interface IKNmRnociWCF
    {
        [OperationContract(Action = "http://kactus/IKNmRnociWCF/AS_ApplyUpdates", ReplyAction = "http://kactus/IKNmRnociWCF/AS_ApplyUpdatesResponse")]
        [ServiceKnownType(typeof(object[]))]
        object AS_ApplyUpdates(string ProviderName, object Delta, int MaxErrors, out int ErrorCount, ref object OwnerData);

        [OperationContract(Action = "http://kactus/IKNmRnociWCF/AS_GetRecords", ReplyAction = "http://kactus/IKNmRnociWCF/AS_GetRecordsResponse")]
        [ServiceKnownType(typeof(object[]))]
        object AS_GetRecords(string ProviderName, int Count, out int RecsOut, int Options, string CommandText, ref object[] Params, ref object OwnerData);

        [ServiceKnownType(typeof(object[]))]
        [OperationContract(Action = "http://kactus/IKNmRnociWCF/AS_DataRequest", ReplyAction = "http://kactus/IKNmRnociWCF/AS_DataRequestResponse")]
        object AS_DataRequest(string ProviderName, object[] Data);

        [OperationContract(Action = "http://kactus/IKNmRnociWCF/AS_GetProviderNames", ReplyAction = "http://kactus/IKNmRnociWCF/AS_GetProviderNamesResponse")]
        object AS_GetProviderNames();

        [OperationContract(Action = "http://kactus/IKNmRnociWCF/AS_GetParams", ReplyAction = "http://kactus/IKNmRnociWCF/AS_GetParamsResponse")]
        [ServiceKnownType(typeof(object[]))]
        object AS_GetParams(string ProviderName, ref object OwnerData);

        [OperationContract(Action = "http://kactus/IKNmRnociWCF/AS_RowRequest", ReplyAction = "http://kactus/IKNmRnociWCF/AS_RowRequestResponse")]
        [ServiceKnownType(typeof(object[]))]
        object AS_RowRequest(string ProviderName, object Row, int RequestType, ref object OwnerData);

        [ServiceKnownType(typeof(object[]))]
        [OperationContract(Action = "http://kactus/IKNmRnociWCF/AS_Execute", ReplyAction = "http://kactus/IKNmRnociWCF/AS_ExecuteResponse")]
        void AS_Execute(string ProviderName, string CommandText, ref object Params, ref object OwnerData);

        [ServiceKnownType(typeof(object[]))]
        [OperationContract(Action = "http://kactus/IKNmRnociWCF/ProgramLogin", ReplyAction = "http://kactus/IKNmRnociWCF/ProgramLoginResponse")]
        int ProgramLogin(object[] pDataIN, out object[] pDataOUT, out string pStError);

        [OperationContract(Action = "http://kactus/IKNmRnociWCF/Generic", ReplyAction = "http://kactus/IKNmRnociWCF/GenericResponse")]
        [ServiceKnownType(typeof(object[]))]
        int Generic(object[] pDataIN, out object[] pDataOUT);

        [OperationContract(Action = "http://kactus/IKNmRnociWCF/BuscarFechaServidor", ReplyAction = "http://kactus/IKNmRnociWCF/BuscarFechaServidorResponse")]
        DateTime BuscarFechaServidor();

        [OperationContract(Action = "http://kactus/IKNmRnociWCF/ActualizarSalidas", ReplyAction = "http://kactus/IKNmRnociWCF/ActualizarSalidasResponse")]
        void ActualizarSalidas(string pStCodProg);

        [OperationContract(Action = "http://kactus/IKNmRnociWCF/BuscarPathProgramaArreglo", ReplyAction = "http://kactus/IKNmRnociWCF/BuscarPathProgramaArregloResponse")]
        [ServiceKnownType(typeof(object[]))]
        void BuscarPathProgramaArreglo(object[] pArrPrograma, string pStParams, string pStTipUsua, string pStCodUsua, out object[] pDataOUT);

        [ServiceKnownType(typeof(object[]))]
        [OperationContract(Action = "http://kactus/IKNmRnociWCF/GenerarRMT", ReplyAction = "http://kactus/IKNmRnociWCF/GenerarRMTResponse")]
        int GenerarRMT(object[] pDataIN);

        [OperationContract(Action = "http://kactus/IKNmRnociWCF/AsignaEmpresa", ReplyAction = "http://kactus/IKNmRnociWCF/AsignaEmpresaResponse")]
        [ServiceKnownType(typeof(object[]))]
        void AsignaEmpresa(object[] pDataIN);

        [OperationContract(Action = "http://kactus/IKNmRnociWCF/EjecutarSQL", ReplyAction = "http://kactus/IKNmRnociWCF/EjecutarSQLResponse")]
        [ServiceKnownType(typeof(object[]))]
        int EjecutarSQL(object[] pDataIN, out object[] pDataOUT, out string pStError);
    }
}
