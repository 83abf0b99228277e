/*
 * Serial transport that writes a command and reads the reply synchronously on the caller's thread,
 * byte by byte, until a carriage return. Connect opens the port with the stored settings and
 * flushes leftover bytes. ExecuteCommand needs a successful Connect first and reports failures as
 * result codes instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Threading;

namespace ElsaBex.DLL2.Senders.RS232
{
    public class SenderRs232 : ISender
    {
        private readonly string _comPort;
        private readonly int _baudRate;
        private readonly int _dataBits;
        private readonly int _stopBits;
        private readonly string _parity;

        private SerialPort _serialPort;

        public event EventHandler<SenderMessageReceivedEventArgs> SpontaneousMessageReceived;
        public bool IsConnected { get; private set; }

        public bool SpontaneousListenerEnabled { get; set; } = false;

        /// <summary>
        /// Only stores the settings; the port is created and opened in Connect.
        /// </summary>
        public SenderRs232(string comPort, int baudRate, int dataBits, int stopBits, string parity)
        {
            _comPort = comPort;
            _baudRate = baudRate;
            _dataBits = dataBits;
            _stopBits = stopBits;
            _parity = parity;
        }

        public ExecuteCommandResult ExecuteCommand(ISenderCommandData data)
        {
            // Without an open port, the command is refused with -91 before anything is written.
            if (!IsConnected || _serialPort == null || !_serialPort.IsOpen)
            {
                return new ExecuteCommandResult { Success = false, MessageCode = -91, Message="Unconnected" };
            }

            try
            {
                // DTR and RTS are raised before every write.
                _serialPort.DtrEnable = true;
                _serialPort.RtsEnable = true;
                _serialPort.Write(data.Data, 0, data.Data.Length);

                // Read response until CR
                List<byte> msgResponse = new List<byte>();
                // ReadByte blocks for up to the 2000 ms ReadTimeout set in Connect; a timeout
                // throws and is returned as -99.
                int value;
                do
                {
                    value = _serialPort.ReadByte();
                    msgResponse.Add((byte)value);
                }
                while (value != '\r');
                // The reply includes the terminating CR.
                byte[] response = msgResponse.ToArray();

                return new ExecuteCommandResult { Success = true, Data = response };
            }
            catch (Exception e)
            {
                return new ExecuteCommandResult { Success = false, MessageCode = -99, Message = $"Error: {e.Message}" };
            }
        }

        /// <summary>
        /// XOR of all bytes, with the same adjustment as the Synorio wrapper: a result of 0x01,
        /// 0x0D or 0x04 is bumped by one so the checksum never looks like SOH, CR or EOT. Example:
        /// bytes 0x05 and 0x04 give 0x01, which becomes 0x02.
        /// </summary>
        private byte CalculateBCC(byte[] data)
        {
            if (data == null || data.Length == 0)
                throw new ArgumentException("Data cannot be null or empty.");

            byte bcc = data[0]; // Initialize BCC with the first byte

            for (int i = 1; i < data.Length; i++)
            {
                bcc ^= data[i]; // XOR each byte
            }

            if (bcc == 0x01 || bcc == 0x0D || bcc == 0x04)
                bcc += 0x01; // Ensure BCC doesn't conflict with SOH, CR, EOT

            return bcc;
        }


        public bool Connect()
        {
            try
            {
                // An open port is reused, so calling Connect twice does not reopen it.
                if (_serialPort != null && _serialPort.IsOpen)
                    return true; // Already connected

                _serialPort = new SerialPort
                {
                    PortName = _comPort,
                    BaudRate = _baudRate,
                    DataBits = _dataBits,
                    StopBits = ParseStopBits(_stopBits),
                    Parity = ParseParity(_parity),
                    ReadTimeout = 2000,
                    WriteTimeout = 2000
                };

                // After opening, pending output is waited out and leftover input is discarded,
                // twice around a 100 ms pause, so stale bytes are not read as the first reply.
                _serialPort.Open();
                while (_serialPort.BytesToWrite > 0);
                while (_serialPort.BytesToRead > 0) _serialPort.DiscardInBuffer();
                
                while(_serialPort.BytesToWrite > 0) ;
                while (_serialPort.BytesToRead > 0) _serialPort.DiscardInBuffer();


                Thread.Sleep(100);


                while (_serialPort.BytesToWrite > 0) ;
                while (_serialPort.BytesToRead > 0) _serialPort.DiscardInBuffer();

                _serialPort.DiscardInBuffer();
                _serialPort.DiscardOutBuffer();


                IsConnected = _serialPort.IsOpen;
                return IsConnected;
            }
            catch (Exception e)
            {
                IsConnected = false;
                Console.WriteLine($"[RS232 Connect] Error: {e.Message}");
                return false;
            }
        }

        public bool Disconnect()
        {
            try
            {
                if (_serialPort != null && _serialPort.IsOpen)
                {
                    _serialPort.Close();
                }
                // Marked disconnected even when the port was never opened.
                IsConnected = false;
                return true;
            }
            catch (Exception e)
            {
                Console.WriteLine($"[RS232 Disconnect] Error: {e.Message}");
                return false;
            }
        }

        private static Parity ParseParity(string parity)
        {
            // Case-insensitive; null or an unknown name falls back to no parity.
            return parity?.ToUpper() switch
            {
                "NONE" => Parity.None,
                "ODD" => Parity.Odd,
                "EVEN" => Parity.Even,
                "MARK" => Parity.Mark,
                "SPACE" => Parity.Space,
                _ => Parity.None
            };
        }

        private static StopBits ParseStopBits(int stopBits)
        {
            // Only 1 and 2 are mapped; any other value, 0 included, becomes one stop bit.
            return stopBits switch
            {
                1 => StopBits.One,
                2 => StopBits.Two,
                _ => StopBits.One
            };
        }
        
    }
}
