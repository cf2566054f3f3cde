using System.ServiceModel;

namespace KactusDiscovery
{
    // Canal WCF hacia un servicio del servidor de aplicaciones Kactus:
    // valueA es el equipo del servidor (host:puerto), valueB el nombre del servicio.
    public class ServiceWrapper<T>
    {
        public T Channel { get; private set; }

        public ServiceWrapper(string valueA, string valueB)
        {
            ChannelFactory<T> fabrica = new ChannelFactory<T>(new NetTcpBinding(SecurityMode.None),
                new EndpointAddress("net.tcp://" + valueA + "/" + valueB));
            Channel = fabrica.CreateChannel();
        }
    }
}
