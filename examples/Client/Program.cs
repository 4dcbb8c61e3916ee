// Example caller, doing what a COM caller does: dotnet run --project examples/Client -- HOST PORT USER PASSWORD
using System;
using KNmTopemBD;

KNmTopem servidor = new KNmTopem();
servidor.Set_Appserver(args[0], args[1]);
object datosSalida;
string error;
// A return value of 1 means the login was rejected; the reason comes back in error and the program
// exits with code 1.
if (servidor.ProgramLogin(new object[] { args[2], args[3] }, out datosSalida, out error) == 1)
{
    Console.WriteLine("Ingreso rechazado: " + error);
    return 1;
}

object ownerData = null;
int errores;
// Sends two rows, (1, "Ana") and (2, "Luis"), to the CLIENTES provider with MaxErrors 0; ownerData
// starts as null and is passed by ref.
servidor.AS_ApplyUpdates("CLIENTES", new object[] { new object[] { 1, "Ana" }, new object[] { 2, "Luis" } }, 0, out errores, ref ownerData);

object parametros = DBNull.Value;
int registros;
// The result is cast to object[], and the loop below treats each element as one row, itself an
// object[].
object[] filas = (object[])servidor.AS_GetRecords("CLIENTES", -1, out registros, 0, null, ref parametros, ref ownerData);
foreach (object[] fila in filas)
    Console.WriteLine(string.Join(" | ", fila));

servidor.Dispose();
return 0;
