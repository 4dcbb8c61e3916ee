// Stand-in application server, started as: dotnet run --project stubs/AppServer -- PORT USER PASSWORD
// It listens on 127.0.0.1 only and runs until it is stopped.
using System;
using System.Threading;

AppServer.Servidor servidor = new AppServer.Servidor(args[1], args[2]);
int puerto = servidor.Iniciar(int.Parse(args[0]));
Console.WriteLine("Servidor de prueba en net.tcp://127.0.0.1:" + puerto);
Thread.Sleep(Timeout.Infinite);
