/*
 * Declares the COM-visible contract that COM clients bind to for connecting, logging in, generic
 * requests, the server date, program paths, report generation, company assignment and SQL
 * execution. KNmRafac implements it by forwarding each call over a WCF channel.
 */
using System;
using System.Runtime.InteropServices;
using System.ServiceModel;

namespace KNmRafacBD
{
    [ComVisible(true)]
    [Guid("2EA3CDF1-A1AB-4BCC-8441-00E1F0E88A6B")]
    public interface IKNmRafac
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
