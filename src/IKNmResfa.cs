/*
 * Declares the COM-visible contract, under a fixed interface GUID, that the KNmResfa class
 * implements and forwards to the remote service.
 */
using System;
using System.Runtime.InteropServices;

namespace KNmResfaBD
{
    [ComVisible(true)]
    [Guid("BC2003E2-EDD5-4598-BF27-4EB386AAF29A")]
    public interface IKNmResfa
    {
        void Set_Appserver(string valueA, string valueB);
        /// <summary>
        /// When KNmResfa reconnects and logs in again, only a result of 1 counts as a failed login,
        /// and p_txtError becomes the exception text.
        /// </summary>
        int ProgramLogin(Object p_data_in, out Object p_data_out, out string p_txtError);
        int Generic(Object pDataIN, out Object pDataOUT);
        DateTime BuscarFechaServidor();
        void ActualizarSalidas(string pStCodProg);
        void BuscarPathProgramaArreglo(object pArrPrograma, string pStParams, string pStTipUsua, string pStCodUsua, out Object pDataOUT);
        int GenerarRMT(object pDataIN);
        void AsignaEmpresa(object pDataIN);
        int EjecutarSQL(object pDataIN, out object pDataOUT, out string pStError);

    }
}
