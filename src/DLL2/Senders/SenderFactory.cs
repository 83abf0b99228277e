/*
 * Picks the sender class from config.SenderType and casts the config with as. The config's class
 * must therefore match its SenderType; otherwise the cast gives null and reading its properties
 * throws. A SenderType with no case throws NotSupportedException.
 */
using System;

namespace ElsaBex.DLL2.Senders
{
	public static class SenderFactory
    {
        public static ISender CreateSender(ISenderConfig config)
        {
            switch (config.SenderType)
            {
                case SenderType.Tcp:
                    SenderConfigTcp tcpConfig = config as SenderConfigTcp;
                    return new TCP.SenderTcp(tcpConfig.DeviceId, tcpConfig.IpAddress, tcpConfig.Port);
                case SenderType.Rs232:
                    SenderConfigRs232 rs232Config = config as SenderConfigRs232;
                    return new RS232.SenderRs232(rs232Config.ComPort, rs232Config.BaudRate, rs232Config.DataBits, rs232Config.StopBits, rs232Config.Parity);
                case SenderType.CanJ1939:
                    SenderConfigCanJ1939 j1939Config = config as SenderConfigCanJ1939;
                    return new SenderCanJ1939(j1939Config.MasterAddress, j1939Config.DeviceAddress, j1939Config.BaudRate, j1939Config.Channel);
            }
            throw new NotSupportedException($"Sender type {config.SenderType} not supported.");
        }
    }
}
