using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using KNmTopemBD.ServiceReference;

namespace AppServer
{
    /// <summary>
    /// The rules of the stand-in application server for one connection: the login belongs to the
    /// connection, the rows per provider name are shared. OwnerData goes back as it came.
    /// </summary>
    public class Operaciones : IAppServerWcfService
    {
        readonly Dictionary<string, List<object[]>> proveedores;
        readonly string usuario;
        readonly string clave;
        string ingreso;

        public Operaciones(Dictionary<string, List<object[]>> proveedores, string usuario, string clave)
        {
            this.proveedores = proveedores;
            this.usuario = usuario;
            this.clave = clave;
        }

        void Verificar()
        {
            if (ingreso == null)
                throw new FaultException("Sesión sin ingreso");
        }

        // The rows of an existing provider.
        List<object[]> Filas(string nombre)
        {
            Verificar();
            if (!proveedores.TryGetValue(nombre, out List<object[]> filas))
                throw new FaultException("Proveedor no existe: " + nombre);
            return filas;
        }

        // The rows of a provider, which is created if new.
        List<object[]> Proveedor(string nombre)
        {
            Verificar();
            if (!proveedores.TryGetValue(nombre, out List<object[]> filas))
                proveedores[nombre] = filas = new List<object[]>();
            return filas;
        }

        public object AS_ApplyUpdates(string ProviderName, object Delta, int MaxErrors, out int ErrorCount, ref object OwnerData)
        {
            List<object[]> filas = Proveedor(ProviderName);
            List<object> errores = new List<object>();
            foreach (object item in (object[])Delta)
            {
                if (item is object[] fila)
                    filas.Add(fila);
                else
                    errores.Add("Fila no válida: " + item);
            }
            ErrorCount = errores.Count;
            return ErrorCount == 0 ? null : errores.ToArray();
        }

        public object AS_GetRecords(string ProviderName, int Count, out int RecsOut, int Options, string CommandText, ref object[] Params, ref object OwnerData)
        {
            IEnumerable<object[]> filas = Filas(ProviderName);
            object[] resultado = (Count == -1 ? filas : filas.Take(Count)).ToArray<object>();
            RecsOut = resultado.Length;
            return resultado;
        }

        public object AS_DataRequest(string ProviderName, object[] Data)
        {
            return Filas(ProviderName).Where(f => Data.Contains(f[0])).ToArray<object>();
        }

        public object AS_GetProviderNames()
        {
            Verificar();
            return string.Join(",", proveedores.Keys.OrderBy(n => n, StringComparer.Ordinal));
        }

        public object AS_GetParams(string ProviderName, ref object OwnerData)
        {
            return Filas(ProviderName).Count;
        }

        public object AS_RowRequest(string ProviderName, object Row, int RequestType, ref object OwnerData)
        {
            return Filas(ProviderName).FirstOrDefault(f => Equals(f[0], Row));
        }

        public void AS_Execute(string ProviderName, string CommandText, ref object Params, ref object OwnerData)
        {
            Verificar();
            if (CommandText != "DELETE")
                throw new FaultException("Comando no soportado: " + CommandText);
            object[] claves = Params as object[] ?? new[] { Params };
            Filas(ProviderName).RemoveAll(f => claves.Contains(f[0]));
        }

        public int ProgramLogin(object[] pDataIN, out object[] pDataOUT, out string pStError)
        {
            if (Equals(pDataIN[0], usuario) && Equals(pDataIN[1], clave))
            {
                ingreso = usuario;
                pDataOUT = new object[] { usuario };
                pStError = "";
                return 0;
            }
            pDataOUT = null;
            pStError = "Usuario o clave no válidos";
            return 1;
        }

        public int Generic(object[] pDataIN, out object[] pDataOUT)
        {
            Verificar();
            pDataOUT = pDataIN;
            return pDataIN.Length;
        }

        public DateTime BuscarFechaServidor()
        {
            return DateTime.Now;
        }

        public void ActualizarSalidas(string pStCodProg)
        {
            Proveedor("SALIDAS").Add(new object[] { pStCodProg, ingreso });
        }

        public void BuscarPathProgramaArreglo(object[] pArrPrograma, string pStParams, string pStTipUsua, string pStCodUsua, out object[] pDataOUT)
        {
            List<object[]> programas = Proveedor("PROGRAMAS");
            pDataOUT = pArrPrograma.Select(c => programas.FirstOrDefault(f => Equals(f[0], c))?[1] ?? "").ToArray();
        }

        public int GenerarRMT(object[] pDataIN)
        {
            List<object[]> rmt = Proveedor("RMT");
            rmt.Add(pDataIN);
            return rmt.Count;
        }

        public void AsignaEmpresa(object[] pDataIN)
        {
            Proveedor("EMPRESA").Add(new object[] { ingreso, pDataIN[0] });
        }

        public int EjecutarSQL(object[] pDataIN, out object[] pDataOUT, out string pStError)
        {
            Verificar();
            pDataOUT = pDataIN;
            pStError = "";
            return 0;
        }
    }
}
