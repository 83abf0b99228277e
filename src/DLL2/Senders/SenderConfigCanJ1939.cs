/*
 * Holds the settings SenderFactory passes to SenderCanJ1939, where DeviceAddress becomes the ECU
 * address used as PS in outgoing frames. No priority is carried, so senders built from it use the
 * default priority of 7.
 */
using ElsaBex.DLL2.Senders.CanJ1939;

namespace ElsaBex.DLL2.Senders
{
	public class SenderConfigCanJ1939 : ISenderConfig
    {
        public SenderType SenderType => SenderType.CanJ1939;
        public byte MasterAddress { get; }
        public byte DeviceAddress { get; }
        public SenderCanJ1939Channel Channel { get; private set; } = SenderCanJ1939Channel.USBBUS1;
        public SenderCanJ1939Baudrate BaudRate { get; private set; } = SenderCanJ1939Baudrate.BAUD_250K;
        public SenderConfigCanJ1939(byte masterAddress, byte deviceAddress, SenderCanJ1939Channel channel, SenderCanJ1939Baudrate baudRate)
        {
            this.MasterAddress = masterAddress;
            this.DeviceAddress = deviceAddress;
            this.Channel = channel;
            this.BaudRate = baudRate;
        }
    }
}
