/*
 * Holds the serial settings for SenderFactory. ComPort, BaudRate, DataBits, StopBits and Parity
 * are passed to the RS232 sender; Address is stored but is not passed there.
 */
namespace ElsaBex.DLL2.Senders
{
	public class SenderConfigRs232 : ISenderConfig
    {
        public SenderType SenderType => SenderType.Rs232;
        public byte Address { get; }
        public string ComPort { get; }
        public int BaudRate { get; }
        public int DataBits { get; }
        public int StopBits { get; }
        public string Parity { get; }

        public SenderConfigRs232(byte address, string comPort, int baudRate, int dataBits, int stopBits, string parity)
        {
            Address = address;
            ComPort = comPort;
            BaudRate = baudRate;
            DataBits = dataBits;
            StopBits = stopBits;
            Parity = parity;
        }
    }
}
