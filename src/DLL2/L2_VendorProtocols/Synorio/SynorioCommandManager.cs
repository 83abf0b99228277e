/*
 * Turns a command code and payload into a length-prefixed body, wraps it in an ASCII-hex frame
 * with an XOR checksum, and sends it through the base sender. Replies come back as CommandResponse
 * objects. Failures of any kind become negative MessageCode values instead of exceptions. On TCP,
 * ExecuteCommand and the byte handler share the pending code, the reply slot, the receive buffer
 * and a reset event. The code must be recorded before the write, and the handler either hands a
 * matching frame to the waiter or raises it as spontaneous.
 */
using ElsaBex.DLL2.Senders;
using ElsaBex.DLL2.Senders.TCP;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace ElsaBex.DLL2.L2_VendorProtocols.Synorio
{
    /// <summary>
    /// Synorio protocol. On TCP, replies arrive asynchronously, are reassembled from BytesReceived
    /// and matched to the pending command code; on other transports the sender returns the reply
    /// directly.
    /// </summary>
    public class SynorioCommandManager : CommandManagerBase
    {
        /// <summary>
        /// Chosen in the constructor; it frames, checksums and unwraps on both send and receive.
        /// </summary>
        private readonly IPacketWrapper _packetWrapper;

        /// <summary>
        /// Command code whose reply is awaited, or null when none is pending; set and cleared under
        /// _lock, which the receive handler holds. _commandLock lets one command at a time send and
        /// wait.
        /// </summary>
        private byte? _commandCodeWaitingForResponse = null;
        /// <summary>
        /// Hex-decoded body of the matched reply. It is written under _lock before _responseReady
        /// is set and read by ExecuteCommand after the wait.
        /// </summary>
        private byte[] _response = null;
        /// <summary>
        /// Bytes received but not yet parsed into a frame. It keeps partial frames between reads
        /// and is touched only under _lock.
        /// </summary>
        private readonly List<byte> _buffer = new List<byte>();
        private readonly ManualResetEventSlim _responseReady = new ManualResetEventSlim(false);
        private readonly object _lock = new object();


        private readonly object _commandLock = new object();


        public SynorioCommandManager(ISenderConfig senderConfig) : base(senderConfig)
        {
            // Only a SenderTcp delivers raw bytes through BytesReceived; for any other sender the
            // frame parser below is not subscribed.
            if (Sender is SenderTcp senderTcp)
                senderTcp.BytesReceived += SynorioCommandManager_BytesReceived;

            _packetWrapper = new SynorioStandardPacketWrapper(senderConfig);
        }

        
        /// <summary>
        /// Any exception from building, sending or parsing is caught and returned as MessageCode
        /// -199. A send failure keeps the sender's own code and message.
        /// </summary>
        public override CommandResponse ExecuteCommand(byte commandCode, byte[] payloadData = null, CommandExecutionOptions options = null)
        {
            try
            {
                var packet = BuildCommandPacket(commandCode, payloadData);
                var sendData = BuildExecuteCommandData(packet, options);

                if (Sender is SenderTcp)
                {
                    // State is reset before sending so a reply arriving right after the write is
                    // not lost. The wait happens inside _commandLock, so a second command waits its
                    // turn.
                    lock (_commandLock)
                    {
                        Debug_WriteLine("[ExecuteCommand] Lock Start");
                        lock (_lock)
                        {
                            _commandCodeWaitingForResponse = commandCode;
                            _response = null;
                            _buffer.Clear();
                            _responseReady.Reset();
                        }

                        var result = Sender.ExecuteCommand(sendData);


                        if (!result.Success)
                        {
                            return new CommandResponse
                            {
                                Success = false,
                                Message = result.Message,
                                MessageCode = result.MessageCode
                            };
                        }

                        Debug_WriteLine("[ExecuteCommand] Waiting for response");

                        // Waits up to 5000 ms for the byte handler to set the event; on timeout
                        // the result is MessageCode -190.
                        if (_responseReady.Wait(5000))
                        {
                            Debug_WriteLine("[ExecuteCommand] Response received (" + (_response == null ? "NULL" : _response.Length + " byte") + ")");

                            // _response was stored by the handler before it set the event.
                            var resp = ParseResponse(_response);

                            Debug_WriteLine("[ExecuteCommand] END");
                            return resp;
                        }
                        else
                        {
                            Debug_WriteLine("[ExecuteCommand] END - Timeout");
                            return new CommandResponse
                            {
                                Success = false,
                                Message = "Timeout",
                                MessageCode = -190
                            };
                        }
                    }
                }
                else
                {
                    // The sender returns the reply bytes itself. They go to ParseResponse without
                    // the frame scanning and hex decoding that the TCP path applies.
                    var result = Sender.ExecuteCommand(sendData);

                    if (!result.Success)
                    {
                        return new CommandResponse
                        {
                            Success = false,
                            Message = result.Message,
                            MessageCode = result.MessageCode
                        };
                    }

                    return ParseResponse(result.Data);
                }


            }
            catch (Exception ex)
            {
                Debug_WriteLine("[ExecuteCommand] END - Exception - " + ex.Message);
                return new CommandResponse
                {
                    Success = false,
                    Message = "Generic error",
                    MessageCode = -199
                };
            }
        }

        private void SynorioCommandManager_BytesReceived(object sender, byte[] data)
        {
            lock (_lock)
            {
                Debug_WriteLine("[BytesReceived] Lock Start - " + (data == null ? "NULL" : data.Length + " byte"));
                _buffer.AddRange(data);

                while (true)
                {
                    // 1. Cerca SOH
                    int sohIndex = _buffer.IndexOf(0x01);
                    // With no SOH anywhere, the whole buffer is discarded, since nothing in it can
                    // start a frame.
                    if (sohIndex < 0)
                    {
                        _buffer.Clear();
                        break;
                    }

                    // 2. Serve almeno 4 byte per crC8 e CR
                    int minPacketLength = sohIndex + 1 + 1 + 1 + 2;
                    if (_buffer.Count < minPacketLength)
                    {
                        break; // Aspetta altri byte
                    }

                    // 3. Cerca 0x03
                    int etxIndex = -1;
                    // An end is 0x03 with 0x0D two bytes later, with the checksum between them.
                    // etxIndex keeps the CR's index, so the frame runs from SOH to CR inclusive.
                    for (int i = sohIndex + 2; i < _buffer.Count - 2; i++)
                    {
                        if (_buffer[i] == 0x03 && _buffer[i + 2] == 0x0D)
                        {
                            etxIndex = i + 2; // indice del CR
                            break;
                        }
                    }

                    if (etxIndex < 0 || etxIndex >= _buffer.Count)
                    {
                        // ETX non trovato: aspettiamo più dati
                        break;
                    }

                    // 4. Estraggo il pacchetto completo
                    var packetLength = etxIndex - sohIndex + 1;
                    var packet = _buffer.Skip(sohIndex).Take(packetLength).ToArray();

                    // 5. Verifica Crc8
                    if (_packetWrapper.VerifyWrapping(packet) == false)
                    {
                        // A frame with a bad checksum is dropped along with any bytes before it,
                        // and parsing goes on with the bytes after it.
                        Debug_WriteLine("CRC errato, scarto il pacchetto");
                        // Removing from index 0 also drops any bytes before the SOH.
                        _buffer.RemoveRange(0, etxIndex + 1);
                        continue;
                    }



                    // === Estrai l'AsciiHexToBytes
                    var byteArray = AsciiHexToBytes(
                        packet
                        .Skip(4) // Salta SOH, ID e STX
                        .Take(packet.Length - 4 - 3) // Esclude ETX, CRC8 e CR
                        .ToArray());

                    // A body that is not hex, or too short to hold a command code, is dropped too.
                    if (byteArray == null || byteArray.Length < 3)
                    {
                        _buffer.RemoveRange(0, etxIndex + 1);
                        continue;
                    }

                    var isSpontaneous = true;

                    // Byte 2 of the body is the command code, after the two length bytes laid out
                    // by BuildCommandPacket. Only the first matching frame while a command is
                    // pending counts as its reply.
                    if (_commandCodeWaitingForResponse != null &&
                        _response == null &&
                        byteArray[2] == _commandCodeWaitingForResponse)
                    {
                        isSpontaneous = false;
                    }

                    if (!isSpontaneous)
                    {
                        Debug_WriteLine("[BytesReceived] Cmd " + _commandCodeWaitingForResponse.Value.ToString("X2") + ": Set _responseReady");
                        // === Pacchetto pulito: segnalo che la risposta è arrivata
                        _response = byteArray;
                        // Cleared so later frames with the same code count as spontaneous, and
                        // before the waiter wakes, so the next command's code is not cleared.
                        _commandCodeWaitingForResponse = null;
                        // Wakes the waiting ExecuteCommand.
                        _responseReady.Set();
                    }
                    else
                    {
                        Debug_WriteLine("[BytesReceived] Raise SenderMessageReceivedEventArgs");
                        // The event carries the decoded body, length and code bytes included, with
                        // 0 as its first argument.
                        var messageArgs = new SenderMessageReceivedEventArgs(0,_packetWrapper.Unwrap(byteArray), SenderMessageType.Generic);
                        // === Sono messaggi che arrivano di propria iniziativa
                        this.OnSpontaneousMessageReceived(sender, messageArgs);
                    }

                    // === Rimuove il messaggio appena letto dal buffer
                    _buffer.RemoveRange(0, etxIndex + 1);
                }

                Debug_WriteLine("[BytesReceived] Lock Stop");
            }
        }


        /// <summary>
        /// Turns pairs of ASCII hex characters into bytes, e.g. '0','A','1','F' gives 0x0A, 0x1F.
        /// An odd length or a non-hex character gives null.
        /// </summary>
        private static byte[] AsciiHexToBytes(byte[] asciiHex)
        {
            try
            {
                if (asciiHex.Length % 2 != 0)
                {
                    return null;
                }

                int numberChars = asciiHex.Length;
                int numberBytes = numberChars / 2;
                var chars = asciiHex.Select(x => ((char)Convert.ToByte(x)).ToString()).ToList();
                string[] strings = new string[numberBytes];
                for (int i = 0; i < numberBytes; i++)
                {
                    strings[i] = chars[i * 2] + chars[(i * 2) + 1];
                }
                
                
                var bytes = strings.Select(x => Convert.ToByte(x, 16)).ToArray();

                return bytes;
            }
            catch (Exception)
            {
            }
            return null;
        }

        /// <summary>
        /// Writes each byte as two uppercase hex characters, e.g. 0xA5 becomes 0x41, 0x35.
        /// </summary>
        public static byte[] BytesToHexAscii(byte[] originalBytes)
        {
            var hexAscii = new byte[originalBytes.Length * 2];

            for (int i = 0; i < originalBytes.Length; i++)
            {
                byte b = originalBytes[i];
                string hex = b.ToString("X2");

                hexAscii[i * 2] = (byte)hex[0];      // Primo carattere ASCII (es. '4')
                hexAscii[i * 2 + 1] = (byte)hex[1];      // Secondo carattere ASCII (es. 'F')
            }

            return hexAscii;
        }


        /// <summary>
        /// The body is a 16-bit length, low byte first, counting the code plus payload, then the
        /// code and the payload. Code 0x22 with 3 payload bytes gives 0x04, 0x00, 0x22 and the
        /// payload; with no payload the length is 1.
        /// </summary>
        protected override byte[] BuildCommandPacket(byte commandCode, byte[] payloadData)
        {
            UInt16 len = 0;
            if (payloadData != null)
                len = (ushort)(payloadData.Length + 1);
            else
                len = 1;
            byte len_low = (byte)(len & 0xFF);         // LSB
            byte len_high = (byte)((len >> 8) & 0xFF); // MSB

            var packet = new List<byte>
            {
                len_low,
                len_high,
            commandCode
            };
           
            if (payloadData != null)
                packet.AddRange(payloadData);
            return packet.ToArray();
        }

        /// <summary>
        /// Any non-empty reply counts as success: its contents are not checked, and MessageCode
        /// stays 0.
        /// </summary>
        protected override CommandResponse ParseResponse(byte[] responseData)
        {
            if (responseData == null || responseData.Length == 0)
            {
                return new CommandResponse
                {
                    Success = false,
                    Message = "Empty response",
                    MessageCode = -101,
                    RawData = null
                };
            }

            var parsed = _packetWrapper.Unwrap(responseData);


            Debug_WriteLine("[ParseResponse] => " + BitConverter.ToString(parsed));

            return new CommandResponse
            {
                Success = true,
                Message = "Success",
                RawData = parsed
            };
        }

        /// <summary>
        /// The body is wrapped first. A CAN priority in the options selects the J1939 command data;
        /// otherwise the plain form is used.
        /// </summary>
        protected override ISenderCommandData BuildExecuteCommandData(byte[] commandData, CommandExecutionOptions options)
        {
            var data = _packetWrapper.Wrap(commandData);

            if (options != null &&
                options.CanOptions != null &&
                options.CanOptions.CustomPriority != null)
            {
                return new ExecuteCommandDataCanJ1939
                {
                    Data = data,
                    CustomPriority = options.CanOptions.CustomPriority
                };
            }
            else
            {
                return new ExecuteCommandData
                {
                    Data = data
                };
            }
        }

        /// <summary>
        /// Adds nothing to the base handler.
        /// </summary>
        protected override void OnSpontaneousMessageReceived(object sender, SenderMessageReceivedEventArgs e)
        {
            base.OnSpontaneousMessageReceived(sender, e);
        }

        /// <summary>
        /// Has an empty body, so every trace call in this class produces no output.
        /// </summary>
        public void Debug_WriteLine(string msg)
        {
        }


        
    }
    /// <summary>
    /// Framing for the serial and TCP sender types; for any other sender type, Wrap, Unwrap and
    /// VerifyWrapping pass data through unchanged.
    /// </summary>
    internal class SynorioStandardPacketWrapper : IPacketWrapper
    {
        private readonly ISenderConfig _config;

        public SynorioStandardPacketWrapper(ISenderConfig config)
        {
            _config = config;
        }
        public static byte[] BytesToHexAscii(byte[] originalBytes)
        {
            var hexAscii = new byte[originalBytes.Length * 2];

            for (int i = 0; i < originalBytes.Length; i++)
            {
                byte b = originalBytes[i];
                string hex = b.ToString("X2");

                hexAscii[i * 2] = (byte)hex[0];      // Primo carattere ASCII (es. '4')
                hexAscii[i * 2 + 1] = (byte)hex[1];      // Secondo carattere ASCII (es. 'F')
            }

            return hexAscii;
        }
        public byte[] Wrap(byte[] vendorCommand)
        {
            if (!RequiresWrapping())
                return vendorCommand;

            // For a configuration that is not SenderConfigTcp, the ID stays as two zero bytes
            // instead of hex characters.
            byte[] asciiDeviceId = new byte[2];
            if (_config is SenderConfigTcp tcpConfig)
            {
                var deviceId = tcpConfig.DeviceId;
                // The ID is written as uppercase hex, e.g. 5 gives '0', '5'; only the first two
                // characters are sent.
                asciiDeviceId = Encoding.ASCII.GetBytes(deviceId.ToString("X2"));
            }

            var packet = new List<byte>();

            packet.Add(0x01); //SOH

            packet.Add(asciiDeviceId[0]);
            packet.Add(asciiDeviceId[1]);
                
            packet.Add(0x02); //STX

            var asciiBytes = BytesToHexAscii(vendorCommand);

            packet.AddRange(asciiBytes);

            packet.Add(0x03); //ETX

            // The checksum covers SOH through ETX and is computed before the checksum and CR are
            // appended.
            var crc8 = CalculateCrc8(packet.ToArray());
            packet.Add(crc8);

            packet.Add(0x0D); //CR

            return packet.ToArray();
        }

        /// <summary>
        /// Returns a copy of the input whether or not wrapping applies; a null input makes ToArray
        /// throw, which is turned into null.
        /// </summary>
        public byte[] Unwrap(byte[] responseData)
        {
            if (!RequiresWrapping())
                return responseData;

            // In this case they are alzady unwrapped (using RS232 sender with Deviced ID)
            try
            {
                return responseData.ToArray();
            }
            catch
            {
                return null!;
            }
        }

        /// <summary>
        /// XORs every byte except the last two and compares the result with the second-to-last
        /// byte. For 0x01, 0x30, 0x31, 0x02, 0x03 the XOR is 0x01, bumped to 0x02, so the frame
        /// must carry 0x02. Fewer than two bytes throws.
        /// </summary>
        public bool VerifyWrapping(byte[] data)
        {
            if (!RequiresWrapping())
                return true;

            if (data == null || data.Length < 2)
                throw new ArgumentException("Message must have at least SOH and CR.");

            byte crc = 0x00;
            for (int i = 0; i < data.Length - 2; i++) // skip last CRC byte and CR
            {
                crc ^= data[i];
            }

            // Applies the same bump as CalculateCrc8, so sent and received checksums agree.
            if (crc == 0x01 || crc == 0x0D || crc == 0x04)
                crc += 0x01; // avoid control characters

            return crc == data[data.Length - 2];
        }

        /// <summary>
        /// Pass-through is decided by the configured sender type alone.
        /// </summary>
        private bool RequiresWrapping()
        {
            return _config.SenderType == SenderType.Rs232 || _config.SenderType == SenderType.Tcp;
        }

        /// <summary>
        /// XOR of every byte given, with 0x01, 0x0D and 0x04 raised by one. Wrap passes the frame
        /// before the checksum is appended.
        /// </summary>
        public byte CalculateCrc8(byte[] data)
        {
            if (data == null || data.Length < 2)
                throw new ArgumentException("Message must have at least SOH and CR.");

            byte crc = 0x00;
            for (int i = 0; i < data.Length ; i++)
            {
                crc ^= data[i];  // XOR con CRC, checksum xor Append(NOTA: SOH e ETX  ETX sono inclusi.)
            }

            if (crc == 0x01 || crc == 0x0D || crc == 0x04)
                crc += 0x01; // Avoid conflicts with SOH, CR, or EOT

            return crc;
        }
    }
}
