/*
 * Holds the settings SenderFactory passes unchanged to the TCP sender: DeviceId, IpAddress and
 * Port.
 */
namespace ElsaBex.DLL2.Senders
{
	public class SenderConfigTcp : ISenderConfig
    {
        public SenderType SenderType => SenderType.Tcp;
        public int DeviceId { get; }
        public string IpAddress { get; }
        public int Port { get; }

        public SenderConfigTcp(int deviceId, string ipAddress, int port)
        {
            DeviceId = deviceId;
            IpAddress = ipAddress;
            Port = port;
        }
    }
}
