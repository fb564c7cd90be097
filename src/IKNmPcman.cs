/*
 * Declares the COM-visible contract, under a fixed interface GUID, that KNmPcman implements. It
 * covers a setup call that picks the server, a login, a generic call, several helper calls and an
 * SQL runner.
 */
using System;
using System.Runtime.InteropServices;

namespace KNmPcmanBD
{
    [GuidAttribute("97FF8BEB-3EBE-408D-B534-08501ABC43D5")]
    [ComVisibleAttribute(true)]
    public interface IKNmPcman
    {
        #region Inicializacion
        void Set_Appserver(string valueA, string valueB);
        #endregion

        #region Funciones Remotas

        /// <summary>
        /// Data crosses COM as untyped objects; the implementation casts them to object arrays.
        /// </summary>
        int ProgramLogin(object p_data_in, out object p_data_out, out string p_txtError);
        int Generic(object pDataIN, out object pDataOUT);

        #region comodines

        DateTime BuscarFechaServidor();

        void ActualizarSalidas(string pStCodProg);

        void BuscarPathProgramaArreglo(object pArrPrograma, string pStParams, string pStTipUsua, string pStCodUsua, out object pDataOUT);

        int GenerarRMT(object pDataIN);

        void AsignaEmpresa(object pDataIN);
        #endregion
        #endregion

        int EjecutarSQL(object pDataIN, out object pDataOUT, out string pStError);
    }
}
