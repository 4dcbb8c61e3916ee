using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.Serialization;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Threading.Tasks;
using System.Xml;
using KNmTopemBD.ServiceReference;

namespace AppServer
{
    /// <summary>
    /// Stand-in for the real application server, which can't be had here. It speaks net.tcp with no
    /// security and the binary session encoding, and dispatches each message to an Operaciones
    /// instance that belongs to the connection. The rows are kept in memory and shared by all
    /// connections; they survive Detener and Iniciar on the same instance.
    /// </summary>
    public class Servidor
    {
        const string Ns = "http://kactus";

        readonly string usuario;
        readonly string clave;
        readonly Dictionary<string, List<object[]>> proveedores = new Dictionary<string, List<object[]>>();
        readonly List<TcpClient> conexiones = new List<TcpClient>();
        TcpListener escucha;

        public Servidor(string usuario, string clave)
        {
            this.usuario = usuario;
            this.clave = clave;
        }

        /// <summary>
        /// Listens on 127.0.0.1 and returns the port, which is a free one when puerto is 0.
        /// </summary>
        public int Iniciar(int puerto)
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, puerto);
            listener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            listener.Start();
            escucha = listener;
            Task.Run(() => Aceptar(listener));
            return ((IPEndPoint)listener.LocalEndpoint).Port;
        }

        /// <summary>
        /// Stops listening and drops every open connection, as a server that goes down would.
        /// </summary>
        public void Detener()
        {
            escucha.Stop();
            lock (conexiones)
            {
                foreach (TcpClient conexion in conexiones)
                    conexion.Close();
                conexiones.Clear();
            }
        }

        async Task Aceptar(TcpListener listener)
        {
            while (true)
            {
                TcpClient conexion = await listener.AcceptTcpClientAsync();
                conexion.NoDelay = true;
                lock (conexiones)
                    conexiones.Add(conexion);
                _ = Task.Run(() => Atender(conexion));
            }
        }

        void Atender(TcpClient conexion)
        {
            using (conexion)
            {
                NetworkStream red = conexion.GetStream();
                // Preamble: version, mode, via and encoding records up to the preamble end.
                int tipo;
                while ((tipo = red.ReadByte()) != 0x0C)
                {
                    if (tipo == 0x00)
                        red.ReadExactly(new byte[2]);
                    else if (tipo == 0x01 || tipo == 0x03)
                        red.ReadExactly(new byte[1]);
                    else if (tipo == 0x02)
                        red.ReadExactly(new byte[LeerLargo(red)]);
                    else
                        throw new InvalidDataException("Registro no soportado: " + tipo);
                }
                red.WriteByte(0x0B);

                MessageEncoder codificador = new BinaryMessageEncodingBindingElement().CreateMessageEncoderFactory().CreateSessionEncoder();
                BufferManager buffers = BufferManager.CreateBufferManager(0, int.MaxValue);
                Operaciones operaciones = new Operaciones(proveedores, usuario, clave);
                while ((tipo = red.ReadByte()) == 0x06)
                {
                    int largo = LeerLargo(red);
                    byte[] datos = buffers.TakeBuffer(largo);
                    red.ReadExactly(datos, 0, largo);
                    Message pedido = codificador.ReadMessage(new ArraySegment<byte>(datos, 0, largo), buffers, codificador.ContentType);
                    ArraySegment<byte> salida = codificador.WriteMessage(Despachar(operaciones, pedido), int.MaxValue, buffers);
                    red.WriteByte(0x06);
                    EscribirLargo(red, salida.Count);
                    red.Write(salida.Array, salida.Offset, salida.Count);
                    buffers.ReturnBuffer(salida.Array);
                }
                if (tipo == 0x07)
                    red.WriteByte(0x07);
            }
        }

        /// <summary>
        /// The action's last segment names the operation of the contract. Its in and ref parameters
        /// are read from the wrapper element; the reply holds the result and the out and ref values.
        /// </summary>
        Message Despachar(Operaciones operaciones, Message pedido)
        {
            string accion = pedido.Headers.Action;
            string nombre = accion.Substring(accion.LastIndexOf('/') + 1);
            MethodInfo metodo = typeof(IAppServerWcfService).GetMethod(nombre);
            ParameterInfo[] parametros = metodo.GetParameters();
            object[] valores = new object[parametros.Length];
            XmlDictionaryReader lector = pedido.GetReaderAtBodyContents();
            lector.ReadStartElement(nombre, Ns);
            for (int i = 0; i < parametros.Length; i++)
            {
                if (!parametros[i].IsOut)
                    valores[i] = Serializador(parametros[i].ParameterType, parametros[i].Name).ReadObject(lector);
            }

            Message respuesta;
            try
            {
                object resultado;
                lock (proveedores)
                    resultado = metodo.Invoke(operaciones, valores);
                respuesta = Message.CreateMessage(pedido.Version, accion + "Response", new Cuerpo(escritor =>
                {
                    escritor.WriteStartElement(nombre + "Response", Ns);
                    if (metodo.ReturnType != typeof(void))
                        Serializador(metodo.ReturnType, nombre + "Result").WriteObject(escritor, resultado);
                    for (int i = 0; i < parametros.Length; i++)
                    {
                        if (parametros[i].ParameterType.IsByRef)
                            Serializador(parametros[i].ParameterType, parametros[i].Name).WriteObject(escritor, valores[i]);
                    }
                    escritor.WriteEndElement();
                }));
            }
            catch (TargetInvocationException ex)
            {
                respuesta = Message.CreateMessage(pedido.Version, FaultCode.CreateSenderFaultCode(null), ex.InnerException.Message, "http://www.w3.org/2005/08/addressing/soap/fault");
            }
            respuesta.Headers.RelatesTo = pedido.Headers.MessageId;
            return respuesta;
        }

        static DataContractSerializer Serializador(Type tipo, string nombre)
        {
            return new DataContractSerializer(tipo.IsByRef ? tipo.GetElementType() : tipo, nombre, Ns, new[] { typeof(object[]) });
        }

        // Sizes in the framing are 7-bit groups, low bits first, the high bit set where more follow.
        static int LeerLargo(Stream red)
        {
            int valor = 0;
            int desplazamiento = 0;
            int b;
            do
            {
                b = red.ReadByte();
                if (b < 0)
                    throw new EndOfStreamException();
                valor |= (b & 0x7F) << desplazamiento;
                desplazamiento += 7;
            } while ((b & 0x80) != 0);
            return valor;
        }

        static void EscribirLargo(Stream red, int valor)
        {
            while (valor >= 0x80)
            {
                red.WriteByte((byte)(valor | 0x80));
                valor >>= 7;
            }
            red.WriteByte((byte)valor);
        }

        class Cuerpo : BodyWriter
        {
            readonly Action<XmlDictionaryWriter> escribir;

            public Cuerpo(Action<XmlDictionaryWriter> escribir) : base(true)
            {
                this.escribir = escribir;
            }

            protected override void OnWriteBodyContents(XmlDictionaryWriter writer)
            {
                escribir(writer);
            }
        }
    }
}
