/*
 * Each test starts its own Servidor with the login "ana"/"clave1" on a free loopback port and
 * points a KNmTopem at that port. It then calls the client the way a COM caller would, with plain
 * object arguments and out and ref parameters. The helpers log in, store rows through
 * AS_ApplyUpdates and read them back through AS_GetRecords. The tests check three things: values
 * that pass through the server, server fault texts that arrive as COMException messages, and what
 * the client does after the server is stopped and restarted on the same port.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using AppServer;
using Xunit;

namespace KNmTopemBD.Tests
{
    /// <summary>
    /// Each test calls KNmTopem as a COM caller does, against its own stand-in server on 127.0.0.1.
    /// </summary>
    public class KNmTopemTests : IDisposable
    {
        const string Inactividad = "El tiempo de inactividad ha sido superado, por favor ingrese nuevamente";

        /// <summary>
        /// Ingresar sends these same credentials. The rows stay in this instance across Detener and
        /// Iniciar.
        /// </summary>
        readonly Servidor servidor = new Servidor("ana", "clave1");
        readonly KNmTopem cliente = new KNmTopem();
        /// <summary>
        /// Kept so that the reconnection tests can restart a server on the port the client already
        /// uses.
        /// </summary>
        readonly int puerto;
        /// <summary>
        /// Passed by ref to every provider call and starts as null. The server writes back what it
        /// received.
        /// </summary>
        object ownerData;

        public KNmTopemTests()
        {
            // Port 0 asks for a free port, and the port actually bound is handed to the client as
            // a string.
            puerto = servidor.Iniciar(0);
            cliente.Set_Appserver("127.0.0.1", puerto.ToString());
        }

        public void Dispose()
        {
            cliente.Dispose();
            servidor.Detener();
        }

        void Ingresar()
        {
            // The server keeps the login per connection. Every stub operation except ProgramLogin
            // and BuscarFechaServidor faults until this succeeds.
            Assert.Equal(0, cliente.ProgramLogin(new object[] { "ana", "clave1" }, out _, out _));
        }

        void Escribir(string proveedor, params object[][] filas)
        {
            // ToArray<object> turns the object[][] into an object[] of rows. The server stores
            // each item that is an object[] and counts any other item as an error, which is
            // ignored here.
            cliente.AS_ApplyUpdates(proveedor, filas.ToArray<object>(), 0, out _, ref ownerData);
        }

        object[] Leer(string proveedor)
        {
            // A Count of -1 makes the server return every row instead of Take(Count).
            object parametros = DBNull.Value;
            return (object[])cliente.AS_GetRecords(proveedor, -1, out _, 0, "", ref parametros, ref ownerData);
        }

        [Fact]
        public void ProgramLogin_AceptaLaClaveYRechazaOtra()
        {
            // With a wrong password the server returns 1, a null pDataOUT and the error text.
            Assert.Equal(1, cliente.ProgramLogin(new object[] { "ana", "mala" }, out object salida, out string error));
            Assert.Equal("Usuario o clave no válidos", error);

            Assert.Equal(0, cliente.ProgramLogin(new object[] { "ana", "clave1" }, out salida, out error));
            Assert.Equal(new object[] { "ana" }, salida);
            Assert.Equal("", error);
        }

        [Fact]
        public void SinIngreso_DaElTextoDelServidor()
        {
            // The server's FaultException text is expected to reach the caller unchanged as the
            // COMException message.
            COMException ex = Assert.Throws<COMException>(() => cliente.Generic(new object[] { 1 }, out _));
            Assert.Equal("Sesión sin ingreso", ex.Message);
        }

        [Fact]
        public void AS_GetRecords_DevuelveLasFilas()
        {
            Ingresar();
            Escribir("CLIENTES", new object[] { 1, "Ana" }, new object[] { 2, "Luis" }, new object[] { 3, "Eva" });

            // Params is sent as DBNull, as a scalar and as an array. The server writes back the
            // same Params it read, and each case is expected to come back as "".
            foreach (object dado in new object[] { DBNull.Value, 7, new object[] { 7, "x" } })
            {
                object parametros = dado;
                object[] filas = (object[])cliente.AS_GetRecords("CLIENTES", -1, out int registros, 0, null, ref parametros, ref ownerData);
                Assert.Equal(3, registros);
                Assert.Equal(3, filas.Length);
                Assert.Equal("", parametros);
            }

            object otros = DBNull.Value;
            // Rows keep their insertion order, so Count 2 gives the first two rows written.
            object primeras = cliente.AS_GetRecords("CLIENTES", 2, out int dos, 0, "", ref otros, ref ownerData);
            Assert.Equal(2, dos);
            Assert.Equal(new object[] { new object[] { 1, "Ana" }, new object[] { 2, "Luis" } }, primeras);

            // Only writes create a provider. A read of an unknown name faults with the name in the
            // text.
            COMException ex = Assert.Throws<COMException>(() => cliente.AS_GetRecords("NADA", -1, out _, 0, "", ref otros, ref ownerData));
            Assert.Equal("Proveedor no existe: NADA", ex.Message);
        }

        [Fact]
        public void AS_ApplyUpdates_EscribeYCuentaErrores()
        {
            Ingresar();
            // The server returns null when there are no errors, and the client is expected to hand
            // that back as DBNull.Value.
            Assert.Equal(DBNull.Value, cliente.AS_ApplyUpdates("CLIENTES", new object[] { new object[] { 1, "Ana" } }, 0, out int errores, ref ownerData));
            Assert.Equal(0, errores);

            // The item "suelto" is not an object[], so it counts as one error. The valid row in
            // the same call is still stored, as the read below shows.
            object resultado = cliente.AS_ApplyUpdates("CLIENTES", new object[] { new object[] { 2, "Luis" }, "suelto" }, 0, out errores, ref ownerData);
            Assert.Equal(1, errores);
            Assert.Equal(new object[] { "Fila no válida: suelto" }, resultado);
            Assert.Equal(new object[] { new object[] { 1, "Ana" }, new object[] { 2, "Luis" } }, Leer("CLIENTES"));
        }

        [Fact]
        public void AS_DataRequest_DevuelveLasFilasDeLasClaves()
        {
            Ingresar();
            Escribir("CLIENTES", new object[] { 1, "Ana" }, new object[] { 2, "Luis" }, new object[] { "", "Sin clave" });

            Assert.Equal(new object[] { new object[] { 2, "Luis" } }, cliente.AS_DataRequest("CLIENTES", new object[] { 2, 9 }));
            // The server returns the rows whose first item appears in Data. Only a Data holding ""
            // gives just the "Sin clave" row, so DBNull must arrive as that.
            Assert.Equal(new object[] { new object[] { "", "Sin clave" } }, cliente.AS_DataRequest("CLIENTES", DBNull.Value));
        }

        [Fact]
        public void Proveedores_NombresParametrosFilaYEjecucion()
        {
            Ingresar();
            Escribir("CLIENTES", new object[] { 1, "Ana" }, new object[] { 2, "Luis" }, new object[] { 3, "Eva" });
            Escribir("ARTICULOS", new object[] { "A1" });

            // Names are joined in ordinal order, so "ARTICULOS" comes before "CLIENTES".
            Assert.Equal("ARTICULOS,CLIENTES", cliente.AS_GetProviderNames());
            Assert.Equal(3, cliente.AS_GetParams("CLIENTES", ref ownerData));
            Assert.Equal(new object[] { 2, "Luis" }, cliente.AS_RowRequest("CLIENTES", 2, 0, ref ownerData));
            // No row has the key 9, so the server's FirstOrDefault gives null.
            Assert.Null(cliente.AS_RowRequest("CLIENTES", 9, 0, ref ownerData));

            object claves = new object[] { 1, 3 };
            // DELETE removes each row whose first item is among the keys. Removing 1 and 3 leaves
            // only Luis.
            cliente.AS_Execute("CLIENTES", "DELETE", ref claves, ref ownerData);
            Assert.Equal(new object[] { new object[] { 2, "Luis" } }, Leer("CLIENTES"));

            COMException ex = Assert.Throws<COMException>(() => cliente.AS_Execute("CLIENTES", "UPDATE", ref claves, ref ownerData));
            Assert.Equal("Comando no soportado: UPDATE", ex.Message);
        }

        [Fact]
        public void OperacionesPropias_Llegan()
        {
            // BuscarFechaServidor needs no login on the server and returns the server clock, hence
            // the one-minute window.
            Assert.InRange(cliente.BuscarFechaServidor(), DateTime.Now.AddMinutes(-1), DateTime.Now.AddMinutes(1));
            Ingresar();

            Assert.Equal(2, cliente.Generic(new object[] { "a", 1 }, out object salida));
            Assert.Equal(new object[] { "a", 1 }, salida);
            // The server echoes pDataIN, so DBNull is expected to arrive as a one-item array
            // holding "".
            Assert.Equal(1, cliente.Generic(DBNull.Value, out salida));
            Assert.Equal(new object[] { "" }, salida);

            // This stores the code together with the logged-in user under SALIDAS, which is
            // created on first use.
            cliente.ActualizarSalidas("P01");
            Assert.Equal(new object[] { new object[] { "P01", "ana" } }, Leer("SALIDAS"));

            Escribir("PROGRAMAS", new object[] { "P01", "/programas/p01" });
            // A code missing from PROGRAMAS gives "" in its slot.
            cliente.BuscarPathProgramaArreglo(new object[] { "P01", "P99" }, "", "A", "ana", out salida);
            Assert.Equal(new object[] { "/programas/p01", "" }, salida);

            // The result is the RMT row count after the add: 1, then 2.
            Assert.Equal(1, cliente.GenerarRMT(new object[] { "r1" }));
            Assert.Equal(2, cliente.GenerarRMT(new object[] { "r2" }));

            cliente.AsignaEmpresa(new object[] { "E1" });
            Assert.Equal(new object[] { new object[] { "ana", "E1" } }, Leer("EMPRESA"));

            Assert.Equal(0, cliente.EjecutarSQL(new object[] { "SELECT 1" }, out salida, out string error));
            Assert.Equal(new object[] { "SELECT 1" }, salida);
            Assert.Equal("", error);
        }

        [Fact]
        public void Reconexion_RehaceElCanalEIngresaDeNuevo()
        {
            Ingresar();
            Escribir("CLIENTES", new object[] { 1, "Ana" });

            servidor.Detener();
            servidor.Iniciar(puerto);
            // The restart gives a new connection whose login is empty. This read can only pass if
            // the client logs in again, and the row is still there because the rows are shared.
            Assert.Equal(new object[] { new object[] { 1, "Ana" } }, Leer("CLIENTES"));

            servidor.Detener();
            servidor.Iniciar(puerto);
            Assert.Equal(0, cliente.EjecutarSQL(new object[] { "SELECT 1" }, out object salida, out _));
            Assert.Equal(new object[] { "SELECT 1" }, salida);
        }

        [Fact]
        public void Reconexion_SinReintentoOIngresoRechazado_DaCOMException()
        {
            Ingresar();
            servidor.Detener();
            servidor.Iniciar(puerto);

            // Both calls are expected to end with the inactivity text, even though the server
            // would answer BuscarFechaServidor without a login.
            Assert.EndsWith(Inactividad, Assert.Throws<COMException>(() => cliente.Generic(new object[] { 1 }, out _)).Message);
            Assert.EndsWith(Inactividad, Assert.Throws<COMException>(() => cliente.BuscarFechaServidor()).Message);
            object parametros = null;
            COMException ex = Assert.Throws<COMException>(() => cliente.AS_Execute("CLIENTES", "DELETE", ref parametros, ref ownerData));
            // AS_Execute with a null Params is expected to fail with some other message.
            Assert.DoesNotContain(Inactividad, ex.Message);

            servidor.Detener();
            Servidor otro = new Servidor("ana", "otra");
            // This server expects another password and holds no rows, so the client's new login
            // with "clave1" is rejected.
            otro.Iniciar(puerto);
            ex = Assert.Throws<COMException>(() => cliente.AS_GetParams("CLIENTES", ref ownerData));
            // The login error text is expected as the message, not the server fault for the
            // missing provider.
            Assert.Equal("Usuario o clave no válidos", ex.Message);

            otro.Detener();
            // With nothing listening, the call is still expected to surface as a COMException.
            Assert.Throws<COMException>(() => cliente.AS_GetProviderNames());
            // Dispose then runs a second time from the test's own Dispose.
            cliente.Dispose();
        }

        [Fact]
        public void Dispose_CierraElCanal()
        {
            Ingresar();
            cliente.Dispose();
            COMException ex = Assert.Throws<COMException>(() => cliente.Generic(new object[] { 1 }, out _));
            // After Dispose, the client is expected to report the disposed channel as a
            // COMException.
            Assert.Contains("ObjectDisposedException", ex.Message);
        }
    }
}
