/*
 * Declares the COM-visible interface, with a fixed GUID, through which COM clients set the server
 * host and port, log in and call the server's own operations. Array arguments travel as plain
 * object so that COM variants can carry them.
 */
using System.Runtime.InteropServices;

namespace ComAppServerBridge
{
        [Guid("A63821DB-C51E-47A5-B839-22DBB3CE43E9")]
        [ComVisible(true)]
        public interface IComAppServerClient
        {
            void Set_Appserver(string host, string port);

            int ProgramLogin(object p_data_in, out object p_data_out, out string p_txtError);

            int Generic(object pDataIN, out object pDataOUT);

            System.DateTime BuscarFechaServidor();

            void ActualizarSalidas(string pStCodProg);

            void BuscarPathProgramaArreglo(object pArrPrograma, string pStParams, string pStTipUsua, string pStCodUsua, out object pDataOUT);

            int GenerarRMT(object pDataIN);

            void AsignaEmpresa(object pDataIN);

            int EjecutarSQL(object pDataIN, out object pDataOUT, out string pStError);
        }
}
