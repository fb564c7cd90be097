// Stand-in of the application server: speaks net.tcp (.NET Message Framing with the binary session
// encoding) on the loopback address and dispatches each message to a Session, one per connection.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.Serialization;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Threading.Tasks;
using System.Xml;
using KNmPcmanBD.ServiceReference;

namespace StandInAppServer
{
    public class AppServer
    {
        static readonly string Ns = typeof(IKNmPcmanWCF).GetCustomAttribute<ServiceContractAttribute>().Namespace;
        static readonly Dictionary<string, MethodInfo> Operations = typeof(IKNmPcmanWCF).GetMethods()
            .ToDictionary(m => m.GetCustomAttribute<OperationContractAttribute>().Action);
        static readonly Type[] KnownTypes = { typeof(object[]) };

        /// <summary>Providers shared by the sessions: name, then its rows and params.</summary>
        internal readonly Dictionary<string, Provider> Providers = new Dictionary<string, Provider>();
        readonly List<TcpClient> clients = new List<TcpClient>();
        TcpListener listener;

        public int Port { get; private set; }

        public AppServer(int port)
        {
            Port = port;
        }

        public void Start()
        {
            listener = new TcpListener(IPAddress.Loopback, Port);
            listener.Start();
            Port = ((IPEndPoint)listener.LocalEndpoint).Port;
            Task.Run(Accept);
        }

        /// <summary>Stops listening and drops every open connection.</summary>
        public void Stop()
        {
            listener.Stop();
            lock (clients)
            {
                clients.ForEach(c => c.Close());
                clients.Clear();
            }
        }

        async Task Accept()
        {
            var l = listener;
            try
            {
                while (true)
                {
                    var client = await l.AcceptTcpClientAsync();
                    lock (clients) clients.Add(client);
                    _ = Task.Run(() => Serve(client));
                }
            }
            catch (ObjectDisposedException)
            {
            }
            catch (SocketException)
            {
            }
        }

        void Serve(TcpClient client)
        {
            try
            {
                using (client)
                {
                    var stream = client.GetStream();
                    if (!ReadPreamble(stream))
                        return;
                    stream.WriteByte(0x0B);
                    var encoder = new BinaryMessageEncodingBindingElement().CreateMessageEncoderFactory().CreateSessionEncoder();
                    var buffers = BufferManager.CreateBufferManager(1 << 20, int.MaxValue);
                    var session = new Session(this);
                    int record;
                    // Only sized envelope records are served; any other record closes the
                    // connection, where a net.tcp service would send back a fault record.
                    while ((record = stream.ReadByte()) == 0x06)
                    {
                        int size = ReadSize(stream);
                        byte[] data = buffers.TakeBuffer(size);
                        stream.ReadExactly(data, 0, size);
                        Message request = encoder.ReadMessage(new ArraySegment<byte>(data, 0, size), buffers);
                        Message reply = Dispatch(session, request);
                        ArraySegment<byte> bytes = encoder.WriteMessage(reply, int.MaxValue, buffers);
                        var head = new MemoryStream();
                        head.WriteByte(0x06);
                        WriteSize(head, bytes.Count);
                        head.Write(bytes.Array, bytes.Offset, bytes.Count);
                        head.WriteTo(stream);
                        buffers.ReturnBuffer(bytes.Array);
                    }
                    if (record == 0x07)
                        stream.WriteByte(0x07);
                }
            }
            catch (IOException)
            {
            }
            catch (ObjectDisposedException)
            {
            }
            finally
            {
                lock (clients) clients.Remove(client);
            }
        }

        /// <summary>Reads the client's preamble records up to the preamble end.</summary>
        static bool ReadPreamble(Stream stream)
        {
            while (true)
            {
                switch (stream.ReadByte())
                {
                    // Version, mode and known-encoding values are skipped unchecked; every message
                    // is then read with the binary session encoder, whatever encoding the client
                    // named.
                    case 0x00: stream.ReadExactly(new byte[2]); break;  // version
                    case 0x01: stream.ReadByte(); break;                // mode
                    case 0x02: stream.ReadExactly(new byte[ReadSize(stream)]); break;  // via
                    case 0x03: stream.ReadByte(); break;                // known encoding
                    case 0x0C: return true;                             // preamble end
                    // Any other record, an upgrade request included, closes the connection without
                    // the fault record a net.tcp service answers with.
                    default: return false;
                }
            }
        }

        static int ReadSize(Stream stream)
        {
            int size = 0, shift = 0, b;
            do
            {
                b = stream.ReadByte();
                if (b < 0)
                    throw new EndOfStreamException();
                size |= (b & 0x7F) << shift;
                shift += 7;
            } while ((b & 0x80) != 0);
            return size;
        }

        static void WriteSize(Stream stream, int size)
        {
            for (; size >= 0x80; size >>= 7)
                stream.WriteByte((byte)(size | 0x80));
            stream.WriteByte((byte)size);
        }

        /// <summary>
        /// Reads the operation's in and ref parameters, calls the session and writes the reply, or a
        /// fault carrying the session's error text.
        /// </summary>
        Message Dispatch(Session session, Message request)
        {
            Message reply;
            try
            {
                MethodInfo op = Operations[request.Headers.Action];
                ParameterInfo[] parameters = op.GetParameters();
                ParameterInfo[] inputs = parameters.Where(p => !p.IsOut).ToArray();
                object[] args = new object[parameters.Length];
                using (XmlDictionaryReader body = request.GetReaderAtBodyContents())
                {
                    body.ReadStartElement(op.Name, Ns);
                    foreach (ParameterInfo p in inputs)
                        args[p.Position] = Serializer(p.ParameterType, p.Name).ReadObject(body);
                }
                Console.WriteLine(op.Name + "(" + string.Join(", ", inputs.Select(p => Session.Show(args[p.Position]))) + ")");
                if (!session.LoggedIn && op.Name != nameof(IKNmPcmanWCF.ProgramLogin))
                    throw new InvalidOperationException("Sesion no iniciada: ejecute ProgramLogin");
                object result = op.Invoke(session, args);
                reply = Message.CreateMessage(request.Version, op.GetCustomAttribute<OperationContractAttribute>().ReplyAction,
                    new Body(w =>
                    {
                        w.WriteStartElement(op.Name + "Response", Ns);
                        if (op.ReturnType != typeof(void))
                            Serializer(op.ReturnType, op.Name + "Result").WriteObject(w, result);
                        foreach (ParameterInfo p in parameters.Where(p => p.ParameterType.IsByRef))
                            Serializer(p.ParameterType, p.Name).WriteObject(w, args[p.Position]);
                        w.WriteEndElement();
                    }));
            }
            catch (Exception e)
            {
                string reason = (e as TargetInvocationException)?.InnerException.Message ?? e.Message;
                Console.WriteLine("fault: " + reason);
                reply = Message.CreateMessage(request.Version, FaultCode.CreateSenderFaultCode(null), reason,
                    "http://www.w3.org/2005/08/addressing/soap/fault");
            }
            reply.Headers.RelatesTo = request.Headers.MessageId;
            return reply;
        }

        static DataContractSerializer Serializer(Type type, string name)
        {
            return new DataContractSerializer(type.IsByRef ? type.GetElementType() : type, name, Ns, KnownTypes);
        }

        class Body : BodyWriter
        {
            readonly Action<XmlDictionaryWriter> write;

            public Body(Action<XmlDictionaryWriter> write) : base(true)
            {
                this.write = write;
            }

            protected override void OnWriteBodyContents(XmlDictionaryWriter writer)
            {
                write(writer);
            }
        }
    }
}
