using System.ServiceModel;

namespace KactusDiscovery
{
    // Canal WCF hacia un servicio del servidor de aplicaciones Kactus:
    // servidor es el equipo (host:puerto) y servicio el nombre del servicio en él.
    // El canal va cifrado con TLS y el servidor se autentica con su certificado.
    public class ServiceWrapper<T>
    {
        public T Channel { get; private set; }

        public ServiceWrapper(string servidor, string servicio)
        {
            NetTcpBinding enlace = new NetTcpBinding(SecurityMode.Transport);
            enlace.Security.Transport.ClientCredentialType = TcpClientCredentialType.None;
            ChannelFactory<T> fabrica = new ChannelFactory<T>(enlace,
                new EndpointAddress("net.tcp://" + servidor + "/" + servicio));
            Channel = fabrica.CreateChannel();
            // la fábrica se libera cuando el canal se cierra o se aborta
            ((ICommunicationObject)Channel).Closed += (emisor, e) => fabrica.Abort();
        }
    }
}
