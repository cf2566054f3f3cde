using System.ServiceModel;

namespace KactusDiscovery
{
    // Canal WCF hacia un servicio del servidor de aplicaciones Kactus:
    // valueA es el equipo del servidor (host:puerto), valueB el nombre del servicio.
    // El canal va cifrado con TLS y el servidor se autentica con su certificado.
    public class ServiceWrapper<T>
    {
        public T Channel { get; private set; }

        public ServiceWrapper(string valueA, string valueB)
        {
            NetTcpBinding enlace = new NetTcpBinding(SecurityMode.Transport);
            enlace.Security.Transport.ClientCredentialType = TcpClientCredentialType.None;
            ChannelFactory<T> fabrica = new ChannelFactory<T>(enlace,
                new EndpointAddress("net.tcp://" + valueA + "/" + valueB));
            Channel = fabrica.CreateChannel();
            // la fábrica se libera cuando el canal se cierra o se aborta
            ((ICommunicationObject)Channel).Closed += (emisor, e) => fabrica.Abort();
        }
    }
}
