// Plain stand-in of the Kactus application server (an outside server that no registry serves).
// It speaks net.tcp (.NET Message Framing, binary session encoding) on 127.0.0.1, one WCF session
// a connection, only over TLS, and answers the contract IKNmRnociWCF through Sesion.
// Start: dotnet run --project stubs/KactusServer -- PORT USER PASSWORD IDLE_SECONDS
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.Serialization;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Xml;
using KNmRnociBD.ServiceReference;
using Microsoft.Data.Sqlite;

namespace KactusServer
{
    public class ServidorKactus
    {
        const string Ns = "http://kactus";
        static readonly BufferManager Buffers = BufferManager.CreateBufferManager(0, int.MaxValue);
        static readonly Dictionary<string, MethodInfo> Operaciones = typeof(IKNmRnociWCF).GetMethods()
            .ToDictionary(m => m.GetCustomAttribute<OperationContractAttribute>().Action);

        static readonly X509Certificate2 Certificado = CertificadoLocalhost();

        internal readonly string Usuario, Clave;
        readonly int inactividad;
        readonly Dictionary<string, SqliteConnection> empresas = new Dictionary<string, SqliteConnection>();

        public static void Main(string[] args)
        {
            Iniciar(int.Parse(args[0]), args[1], args[2], int.Parse(args[3]));
            Thread.Sleep(Timeout.Infinite);
        }

        ServidorKactus(string usuario, string clave, int inactividad)
        {
            Usuario = usuario;
            Clave = clave;
            this.inactividad = inactividad;
        }

        // Escucha en 127.0.0.1:puerto (0: uno libre) y devuelve el puerto.
        public static int Iniciar(int puerto, string usuario, string clave, int inactividad)
        {
            ServidorKactus servidor = new ServidorKactus(usuario, clave, inactividad);
            TcpListener escucha = new TcpListener(IPAddress.Loopback, puerto);
            escucha.Start();
            puerto = ((IPEndPoint)escucha.LocalEndpoint).Port;
            Console.WriteLine("Servidor Kactus (stand-in) escuchando en 127.0.0.1:" + puerto);
            new Thread(() =>
            {
                while (true)
                {
                    TcpClient cliente = escucha.AcceptTcpClient();
                    new Thread(() => servidor.Atender(cliente)) { IsBackground = true }.Start();
                }
            }) { IsBackground = true }.Start();
            return puerto;
        }

        // El certificado TLS de localhost: creado la primera vez en el almacén My del usuario, y en su
        // almacén Root para que el cliente de esta máquina confíe en él.
        static X509Certificate2 CertificadoLocalhost()
        {
            const string sujeto = "CN=localhost, O=Kactus stand-in";
            using X509Store propio = new X509Store(StoreName.My, StoreLocation.CurrentUser, OpenFlags.ReadWrite);
            X509Certificate2 certificado = propio.Certificates.Find(X509FindType.FindBySubjectDistinguishedName, sujeto, false)
                .FirstOrDefault(c => c.HasPrivateKey && c.NotAfter > DateTime.Now.AddDays(1));
            if (certificado != null)
                return certificado;
            using RSA clave = RSA.Create(2048);
            CertificateRequest pedido = new CertificateRequest(sujeto, clave, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            SubjectAlternativeNameBuilder nombres = new SubjectAlternativeNameBuilder();
            nombres.AddDnsName("localhost");
            pedido.CertificateExtensions.Add(nombres.Build());
            using X509Certificate2 creado = pedido.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddYears(2));
            certificado = X509CertificateLoader.LoadPkcs12(creado.Export(X509ContentType.Pkcs12), null, X509KeyStorageFlags.PersistKeySet);
            propio.Add(certificado);
            using X509Store raiz = new X509Store(StoreName.Root, StoreLocation.CurrentUser, OpenFlags.ReadWrite);
            raiz.Add(X509CertificateLoader.LoadCertificate(certificado.RawData));
            return certificado;
        }

        // La base en memoria de cada empresa, creada la primera vez que se pide.
        internal SqliteConnection Empresa(string nombre)
        {
            lock (empresas)
            {
                if (!empresas.TryGetValue(nombre, out SqliteConnection bd))
                {
                    bd = new SqliteConnection("Data Source=:memory:");
                    bd.Open();
                    empresas[nombre] = bd;
                }
                return bd;
            }
        }

        // Una conexión es una sesión: preámbulo con paso a TLS (0x09), mensajes (0x06) y fin (0x07);
        // la inactividad la cierra, y también un preámbulo que termina sin TLS.
        void Atender(TcpClient cliente)
        {
            using (cliente)
            {
                try
                {
                    NetworkStream red = cliente.GetStream();
                    red.ReadTimeout = inactividad * 1000;
                    BinaryReader lector = new BinaryReader(red);
                    BinaryWriter escritor = new BinaryWriter(red);
                    MessageEncoder codificador = new BinaryMessageEncodingBindingElement().CreateMessageEncoderFactory().CreateSessionEncoder();
                    Sesion sesion = new Sesion(this);
                    while (true)
                    {
                        switch (lector.ReadByte())
                        {
                            // The version (0x00), mode (0x01), known-encoding (0x03) and via
                            // (0x02) records are read here and their values dropped, so the stub
                            // goes on with any version or via. A WCF net.tcp listener checks them
                            // and answers a version other than 1.0, or a via with no endpoint,
                            // with a fault record (0x08).
                            case 0x00: lector.ReadBytes(2); break;
                            case 0x01: case 0x03: lector.ReadByte(); break;
                            case 0x02: lector.ReadBytes(lector.Read7BitEncodedInt()); break;
                            case 0x09:
                                // The upgrade request names the protocol to switch to. The stub
                                // reads that name, ignores it and always starts TLS. WCF answers a
                                // protocol it does not support with an upgrade fault instead of
                                // the 0x0A response.
                                lector.ReadString();
                                escritor.Write((byte)0x0A);
                                SslStream tls = new SslStream(red);
                                tls.AuthenticateAsServer(Certificado);
                                lector = new BinaryReader(tls);
                                escritor = new BinaryWriter(tls);
                                break;
                            case 0x0C:
                                if (!(lector.BaseStream is SslStream))
                                    return;
                                escritor.Write((byte)0x0B);
                                break;
                            case 0x06:
                                Message peticion = codificador.ReadMessage(new ArraySegment<byte>(lector.ReadBytes(lector.Read7BitEncodedInt())), Buffers);
                                ArraySegment<byte> respuesta = codificador.WriteMessage(Responder(sesion, peticion), int.MaxValue, Buffers);
                                escritor.Write((byte)0x06);
                                escritor.Write7BitEncodedInt(respuesta.Count);
                                escritor.Write(respuesta.Array, respuesta.Offset, respuesta.Count);
                                break;
                            case 0x07: escritor.Write((byte)0x07); return;
                            default: return;
                        }
                    }
                }
                catch (IOException)
                {
                    // inactividad (o el cliente se fue): se cierra el socket de golpe, como un abort
                    cliente.Client.LingerState = new LingerOption(true, 0);
                }
            }
        }

        // Lee los parámetros de entrada, llama a la operación de la sesión y escribe su respuesta, o una falta.
        Message Responder(Sesion sesion, Message peticion)
        {
            Message respuesta;
            try
            {
                Console.WriteLine(peticion.Headers.Action);
                MethodInfo operacion = Operaciones[peticion.Headers.Action];
                if (sesion.Usuario == null && operacion.Name != "ProgramLogin")
                    throw new InvalidOperationException("Sesión no iniciada: ingrese con ProgramLogin");
                ParameterInfo[] parametros = operacion.GetParameters();
                object[] valores = new object[parametros.Length];
                XmlDictionaryReader cuerpo = peticion.GetReaderAtBodyContents();
                cuerpo.ReadStartElement(operacion.Name, Ns);
                foreach (ParameterInfo p in parametros.Where(p => !p.IsOut))
                    valores[p.Position] = Serializador(p.ParameterType, p.Name).ReadObject(cuerpo);
                object resultado;
                lock (empresas)
                    resultado = operacion.Invoke(sesion, valores);
                respuesta = Message.CreateMessage(peticion.Version, operacion.GetCustomAttribute<OperationContractAttribute>().ReplyAction, new Cuerpo(escritor =>
                {
                    escritor.WriteStartElement(operacion.Name + "Response", Ns);
                    if (operacion.ReturnType != typeof(void))
                        Serializador(operacion.ReturnType, operacion.Name + "Result").WriteObject(escritor, resultado);
                    foreach (ParameterInfo p in parametros.Where(p => p.ParameterType.IsByRef))
                        Serializador(p.ParameterType, p.Name).WriteObject(escritor, valores[p.Position]);
                    escritor.WriteEndElement();
                }));
            }
            catch (Exception e)
            {
                string motivo = (e is TargetInvocationException ? e.InnerException : e).Message;
                respuesta = Message.CreateMessage(peticion.Version, FaultCode.CreateSenderFaultCode(null), motivo, "http://www.w3.org/2005/08/addressing/soap/fault");
            }
            respuesta.Headers.RelatesTo = peticion.Headers.MessageId;
            return respuesta;
        }

        static DataContractSerializer Serializador(Type tipo, string nombre)
        {
            return new DataContractSerializer(tipo.IsByRef ? tipo.GetElementType() : tipo, nombre, Ns, new[] { typeof(object[]) });
        }

        class Cuerpo : BodyWriter
        {
            readonly Action<XmlDictionaryWriter> escribir;

            public Cuerpo(Action<XmlDictionaryWriter> escribir) : base(true)
            {
                this.escribir = escribir;
            }

            protected override void OnWriteBodyContents(XmlDictionaryWriter escritor)
            {
                escribir(escritor);
            }
        }
    }
}
