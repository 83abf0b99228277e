/*
 * Turns a UHF reader's request–reply command channel into synchronous methods that each return a
 * result object. Every command method builds a payload, sends it through the command manager's
 * ExecuteCommand, and validates the reply with CheckResponseHeader (declared length, echoed
 * command code, status byte). Only after that does it decode the payload, which starts after the
 * 4-byte header. Unsolicited frames arrive through the command manager's SpontaneousMessage event:
 * tag notifications are decoded and re-raised as TagReceived, and every other frame is re-raised
 * unchanged, both on the WPF dispatcher thread. Firmware updates take one of two paths: a single
 * HTTP upload for TCP configurations, or a chunked command sequence otherwise.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using ElsaBex.DLL2;
using ElsaBex.DLL2.L2_VendorProtocols;
using ElsaBex.DLL2.L2_VendorProtocols.Synorio;
using ElsaBex.DLL2.Senders;

namespace ElsaBex.DLL2.DeviceProtocols.Vendors.Synorio.IQBoxUhfReader
{
    /// <summary>
    /// Manages one UHF reader through an SynorioCommandManager. Each command method returns a
    /// result object and never throws: a transport failure keeps the sender's code, a bad header
    /// gives -202, a device status other than zero is returned as the code, a short payload gives
    /// -205, bad input gives -203 and an exception gives -299.
    /// </summary>
    public class SynorioUhfReaderManager : IUhfReaderManager
    {
        /// <summary>
        /// Raised on the UI dispatcher thread with the original event args for each unsolicited
        /// frame that is not a tag notification, so subscribers see the raw frame unchanged.
        /// </summary>
        public event EventHandler<SenderMessageReceivedEventArgs> SpontaneousMessage;
        /// <summary>
        /// Raised on the UI dispatcher thread once per decoded tag notification. A notification too
        /// short for its declared EPC raises neither this event nor SpontaneousMessage.
        /// </summary>
        public event EventHandler<TagReceivedEventArgs> TagReceived;

        /// <summary>
        /// Created by this instance and shared by every command method; all requests and replies
        /// for the reader pass through its ExecuteCommand.
        /// </summary>
        private readonly SynorioCommandManager _commandManager;
        /// <summary>
        /// Size of the reply header: two length bytes, the echoed command code and a status byte.
        /// Payload decoding in every method starts at this index.
        /// </summary>
        private const int ResponseOffset = 4;
        /// <summary>
        /// Kept to pick the firmware update path: its runtime type chooses HTTP versus chunked
        /// upload, and its SenderType sets the chunk size.
        /// </summary>
        private ISenderConfig _config;

        /// <summary>
        /// The command manager is built from the same configuration and its spontaneous event is
        /// hooked here. Notifications are therefore handled as soon as the object exists, without a
        /// separate subscribe call.
        /// </summary>
        public SynorioUhfReaderManager(ISenderConfig config)
        {
            _config = config;
            _commandManager = new SynorioCommandManager(config);
            _commandManager.SpontaneousMessage += _commandManager_SpontaneousMessage;
        }

        /// <summary>
        /// Listen and filter spontaneous messages from the device.
        /// Activates the TagReceived event if there is one.
        /// </summary>
        private void _commandManager_SpontaneousMessage(object? sender, SenderMessageReceivedEventArgs e)
        {
            // Any exception while decoding or while a subscriber runs is caught and dropped,
            // including the one thrown when no WPF Application is current. The command manager's
            // event therefore never sees a failure from here.
            try
            {
                // A frame counts as a tag notification when byte 2 is 0x01. The length test above
                // five guarantees that byte 3, the EPC length, can be read. Generic frames with
                // any other code, and frames of other message types, go to SpontaneousMessage
                // instead.
                if (e.MessageType == SenderMessageType.Generic && e.RawData != null && e.RawData.Length > 5 && e.RawData[2] == 0x01)
                {
                    InventoryTagData inventoryTagData = new InventoryTagData();
                    // Byte 3 gives the EPC length in 16-bit words, so it is doubled to bytes; for
                    // example 6 words becomes 12 bytes.
                    int epcLength = e.RawData[3] * 2;
                    // The frame must hold the 4-byte header, the EPC, one antenna byte and one
                    // RSSI byte. With 12 EPC bytes that is at least 18 bytes; a shorter frame is
                    // dropped silently.
                    if (e.RawData.Length >= ResponseOffset + epcLength + 2)
                    {
                        inventoryTagData.Epc = new byte[epcLength];
                        Array.Copy(e.RawData, ResponseOffset, inventoryTagData.Epc, 0, epcLength);
                        // Antenna and RSSI follow the EPC directly; with a 12-byte EPC they sit at
                        // indices 16 and 17.
                        inventoryTagData.AntennaNumber = e.RawData[ResponseOffset + epcLength];
                        inventoryTagData.Rssi = e.RawData[ResponseOffset + epcLength + 1];
                        var eventArgs = new TagReceivedEventArgs(inventoryTagData);                        
                        // Dispatcher.Invoke runs the handlers synchronously on the WPF UI thread.
                        // The thread that raised the command manager's event waits until every
                        // TagReceived subscriber has returned.
                        System.Windows.Application.Current.Dispatcher.Invoke(() =>
                        {
                            TagReceived?.Invoke(this, eventArgs);
                        });                        
                    }
                }
                else
                {
                    // The frame is forwarded with the same args object. As with tags, the raising
                    // thread blocks until the UI thread has run the handlers.
                    System.Windows.Application.Current.Dispatcher.Invoke(() =>
                    {
                        SpontaneousMessage?.Invoke(this, e);
                    });                    
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Any exception from the command manager is reported as false, so a caller cannot tell a
        /// refused connection from a thrown error.
        /// </summary>
        public bool Connect()
        {
            try
            {
                return _commandManager.Connect();
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Same pattern as Connect: exceptions from the command manager become false.
        /// </summary>
        public bool Disconnect()
        {
            try
            {
                return _commandManager.Disconnect();
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Reads the command manager's state; an exception while reading it counts as not
        /// connected.
        /// </summary>
        public bool IsConnected
        {
            get
            {
                try
                {
                    return _commandManager.IsConnected;
                }
                catch
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// Passes straight through to the command manager with no exception handling, unlike the
        /// connection members above.
        /// </summary>
        public bool SpontaneousListenerEnabled
        {
            get => _commandManager.SpontaneousListenerEnabled;
            set => _commandManager.SpontaneousListenerEnabled = value;
        }

        /// <summary>
        /// Answers from a fixed string without sending anything to the device, so it succeeds even
        /// when disconnected.
        /// </summary>
        public ManagerResult<string> GetProductCode()
        {
            return new ManagerResult<string>()
            {
                Success = true,
                Data = "IQB-U-R"
            };
        }

        public ManagerResult<FirmwareVersionData> GetFirmwareVersion()
        {
            // Checks run in the order shared by all command methods. A transport failure keeps the
            // sender's code and message. A malformed header gives InvalidResponseFormat with the
            // header check's message. A nonzero device status becomes the MessageCode, with no
            // Message set.
            ManagerResult<FirmwareVersionData> result = new ManagerResult<FirmwareVersionData>();
            try
            {
                byte commandCode = UhfReaderCommandCode.ReadFirmwareVersion;
                // The firmware version request carries no payload.
                CommandResponse response = _commandManager.ExecuteCommand(commandCode);

                if (!response.Success)
                {
                    result.Success = false;
                    result.Message = $"Command execution failed: {response.Message}";
                    result.MessageCode = response.MessageCode;
                    return result;
                }

                // status holds the device's byte only after this check succeeds; on failure it is
                // 0xFF and is not used.
                if (!CheckResponseHeader(response.RawData, commandCode, out byte status, out string errorMessage))
                {
                    result.Success = false;
                    result.Message = errorMessage;
                    result.MessageCode = UhfReaderManagerErrorCodes.InvalidResponseFormat;
                    return result;
                }

                // The raw status byte is returned as the code, so callers must read MessageCode
                // rather than Message to learn the reason.
                if (status != 0x00)
                {
                    result.Success = false;
                    result.MessageCode = status;
                    return result;
                }

                // At least five payload bytes are required, but the version is then decoded from
                // all payload bytes, not just five.
                int dataLength = 5;
                if (response.RawData.Length < ResponseOffset + dataLength)
                {
                    result.Success = false;
                    result.Message = "FirmwareVersion payload missing.";
                    result.MessageCode = UhfReaderManagerErrorCodes.CorruptedResponse;
                    return result;
                }

                // Every byte after the header is read as ASCII, and NUL characters are trimmed
                // from both ends. A payload of "1.2.3" followed by two zero bytes yields "1.2.3".
                string version = System.Text.Encoding.ASCII.GetString(response.RawData, ResponseOffset,
                    response.RawData.Length - ResponseOffset).Trim('\0');

                result.Success = true;
                result.Data = new FirmwareVersionData
                {
                    Version = version
                };
            }
            catch (Exception ex)
            {
                result.Success = false;
                result.MessageCode = UhfReaderManagerErrorCodes.GenericException;
                result.Message = $"Exception during GetFirmwareVersion: {ex.Message}";
            }

            return result;
        }

        /// <summary>
        /// Both paths report progress as whole percentages through progressCallback and return a
        /// result instead of throwing.
        /// </summary>
        public ManagerResultBase FirmwareUpdate(byte[] binaryByteCode, Action<int> progressCallback)
        {
            // A TCP configuration updates over HTTP instead of chunked commands. The async upload
            // is waited on synchronously, so this call blocks until the whole image has been
            // posted; its awaits do not resume on the caller's context, so a UI thread can wait.
            if (_config is SenderConfigTcp)
                return FirmwareUpdateAsync(binaryByteCode, progressCallback).GetAwaiter().GetResult();
            else
            {
                // Any configuration other than SenderConfigTcp uses the chunked command protocol
                // through the command manager.
                return FirmwareUpdateStandard(binaryByteCode, progressCallback);
            }
        }

        /// <summary>
        /// Posts the whole image in one HTTP request to port 80 of the configured IP address,
        /// bypassing the command manager. If the configuration is not SenderConfigTcp, the cast
        /// throws, lands in the catch and yields GenericException.
        /// </summary>
        public async Task<ManagerResultBase> FirmwareUpdateAsync(byte[] binaryByteCode, Action<int> progressCallback)
        {
            ManagerResultBase result = new ManagerResultBase(); 
            try
            {
                var tcpConfig = (SenderConfigTcp)_config;

                string ip = tcpConfig.IpAddress;
                int port = 80;
                // The path and port are fixed; only the host part comes from the configuration.
                string url = $"http://{ip}:{port}/ota_update_app";

                // A new client is created for each update and disposed when the method leaves this
                // scope.
                using var client = new HttpClient();
                var content = new ProgressableStreamContent(
                    binaryByteCode,
                    (sent, total) =>
                    {
                        // Ceiling rounding makes the first segment already report at least 1%: 512
                        // of 100000 bytes is 0.512, reported as 1, and the final segment reports
                        // 100.
                        int percent = (int)Math.Ceiling((double)sent * 100 / total);
                        progressCallback?.Invoke(percent);
                    },
                    bufferSize: 512 // send 512 bytes per segment
                )
                {
                    Headers = { ContentType = new MediaTypeHeaderValue("application/octet-stream") }
                };

                // ConfigureAwait(false) lets both continuations run on a pool thread. This is what
                // allows FirmwareUpdate to block on the result from a UI thread without waiting on
                // that same thread.
                var response = await client.PostAsync(url, content).ConfigureAwait(false);
                var responseString = await response.Content.ReadAsStringAsync().ConfigureAwait(false);

                // Success depends only on the HTTP status code being in the 2xx range; any other
                // status gives DeviceCommandError.
                if (response.IsSuccessStatusCode)
                {
                    result.Success = true;
                }
                else
                {
                    result.Success = false;
                    result.Message = "Command execution failed.";
                    result.MessageCode = UhfReaderManagerErrorCodes.DeviceCommandError;
                }
            }
            catch (Exception ex)
            {
                // Network errors, timeouts and a failed cast all end here as GenericException
                // carrying the exception text.
                result.Success = false;
                result.Message = $"Exception during FirmwareUpdate: {ex.Message}";
                result.MessageCode = UhfReaderManagerErrorCodes.GenericException; // ZalriVia SDK Errors        
            }
            return result;
        }

        /// <summary>
        /// Automatically splits the firmware binary into chunks and updates
        /// the device using command 0x33.
        /// At the end, send the command with offset 0xFFFF to trigger a reset.
        /// </summary>
        public ManagerResultBase FirmwareUpdateStandard(byte[] binaryByteCode, Action<int> progressCallback)
        {
            // The same command code is used for every data chunk and for the closing reset chunk;
            // only the payload differs.
            byte commandCode = UhfReaderCommandCode.FirmwareUpdate;
            ManagerResultBase result = new ManagerResultBase();

            try
            {
                // Checked before any traffic, so an empty image sends nothing, not even the reset
                // chunk.
                if (binaryByteCode == null || binaryByteCode.Length == 0)
                {
                    result.Success = false;
                    result.Message = "Firmware binary is empty.";
                    result.MessageCode = UhfReaderManagerErrorCodes.InvalidInput;
                    return result;
                }

                // Chunk size can be adjusted depending on firmware needs
                int chunkSize = 250;

                // Increase chunk size if over TCP to reduce communication load
                if (_config.SenderType == SenderType.Tcp)
                    chunkSize *= 10;

                // Calculate total number of chunks
                int totalChunks = (binaryByteCode.Length + chunkSize - 1) / chunkSize;

                // The chunk count is a ceiling division. With 250-byte chunks, 1000 bytes make 4
                // chunks and 1001 bytes make 5, the last carrying one byte. Over TCP the chunk
                // size is 2500, so the same 1001 bytes fit in a single chunk.
                for (int i = 0; i < totalChunks; i++)
                {
                    int offset = i * chunkSize;
                    int remaining = binaryByteCode.Length - offset;
                    // Only the last chunk can be shorter than chunkSize.
                    int currentChunkSize = Math.Min(chunkSize, remaining);

                    // Each payload is a 2-byte big-endian prefix followed by the chunk bytes. The
                    // prefix holds the chunk index i, not the byte offset, so the fourth 250-byte
                    // chunk is prefixed 0x00 0x03.
                    byte[] chunkData = new byte[2 + currentChunkSize];
                    chunkData[0] = (byte)((i >> 8) & 0xFF); // Offset High
                    chunkData[1] = (byte)(i & 0xFF);        // Offset Low
                    Array.Copy(binaryByteCode, offset, chunkData, 2, currentChunkSize);

                    // Send chunk
                    CommandResponse response = _commandManager.ExecuteCommand(commandCode, chunkData);

                    // The first failing chunk stops the loop. Chunks already accepted are not
                    // undone, and no reset chunk is sent.
                    if (!response.Success)
                    {
                        result.Success = false;
                        result.Message = $"Command execution failed at chunk {i}: {response.Message}";
                        result.MessageCode = response.MessageCode;
                        return result;
                    }

                    // Every chunk's reply is fully checked; a nonzero status aborts the update and
                    // is returned as the code.
                    if (!CheckResponseHeader(response.RawData, commandCode, out byte status, out string errorMessage))
                    {
                        result.Success = false;
                        result.Message = errorMessage;
                        result.MessageCode = UhfReaderManagerErrorCodes.InvalidResponseFormat;
                        return result;
                    }

                    if (status != 0x00)
                    {
                        result.Success = false;
                        result.MessageCode = status;
                        return result;
                    }

                    // Report the progress
                    int percent = (int)(((i + 1) * 100.0) / totalChunks);
                    // Progress is floor-rounded over completed chunks, so 3 chunks report 33, 66
                    // and 100. It is reported after each accepted chunk and before the 20 ms
                    // pause. The pause blocks the calling thread, so 4 chunks add 80 ms of
                    // waiting.
                    progressCallback?.Invoke(percent);

                    // Wait 20 milliseconds between segments for small buffer
                    Thread.Sleep(20);
                }

                // Send FFFF command once to trigger reset
                byte[] resetChunk = new byte[] { 0xFF, 0xFF };
                // The closing 0xFF 0xFF payload carries no image data and is sent only after every
                // chunk was accepted.
                CommandResponse resetResponse = _commandManager.ExecuteCommand(commandCode, resetChunk);

                // For the reset chunk only the transport result and a non-empty reply are checked.
                // Its header and status byte are not examined, so any non-empty reply counts as
                // success.
                if (!resetResponse.Success)
                {
                    result.Success = false;
                    result.Message = "Final firmware chunk failed: " + resetResponse.Message;
                    result.MessageCode = resetResponse.MessageCode;
                    return result;
                }

                // Check if at least one response was received
                if (resetResponse.RawData == null || resetResponse.RawData.Length == 0)
                {
                    result.Success = false;
                    result.Message = "Empty response after firmware update.";
                    result.MessageCode = UhfReaderManagerErrorCodes.CorruptedResponse;
                    return result;
                }

                result.Success = true;
            }
            catch (Exception ex)
            {
                // Exceptions anywhere in the sequence, including during a pause or the reset, end
                // as GenericException.
                result.Success = false;
                result.Message = $"Exception during FirmwareUpdate: {ex.Message}";
                result.MessageCode = UhfReaderManagerErrorCodes.GenericException; // ZalriVia SDK Errors
            }

            return result;
        }

        public ManagerResultBase DeviceReset()
        {
            // Sends the reset command with no payload and succeeds on a zero status; no reply
            // payload is read.
            byte commandCode = UhfReaderCommandCode.DeviceReset;
            ManagerResultBase result = new ManagerResultBase();
            try
            {
                CommandResponse response = _commandManager.ExecuteCommand(commandCode);

                if (!response.Success)
                {
                    result.Success = false;
                    result.Message = $"Command execution failed: {response.Message}";
                    result.MessageCode = response.MessageCode;
                    return result;
                }

                if (!CheckResponseHeader(response.RawData, commandCode, out byte status, out string errorMessage))
                {
                    result.Success = false;
                    result.Message = errorMessage;
                    result.MessageCode = UhfReaderManagerErrorCodes.InvalidResponseFormat;
                    return result;
                }

                if (status != 0x00)
                {
                    result.Success = false;
                    result.MessageCode = status;
                    return result;
                }

                result.Success = true;
            }
            catch (Exception ex)
            {
                result.Success = false;
                result.Message = $"Exception during ResetDevice: {ex.Message}";
                result.MessageCode = UhfReaderManagerErrorCodes.GenericException; // ZalriVia SDK Errors        
            }

            return result;
        }

        public ManagerResultBase SetDeviceActivationState(bool isActive)
        {
            byte commandCode = UhfReaderCommandCode.SetActivationStatus;
            ManagerResultBase result = new ManagerResultBase();
            try
            {
                // The single payload byte is 0x01 to activate and 0x00 to deactivate.
                byte[] data = new byte[] { (byte)(isActive ? 0x01 : 0x00) };

                CommandResponse response = _commandManager.ExecuteCommand(commandCode, data);

                if (!response.Success)
                {
                    result.Success = false;
                    result.Message = $"Command execution failed: {response.Message}";
                    result.MessageCode = response.MessageCode;
                    return result;
                }

                if (!CheckResponseHeader(response.RawData, commandCode, out byte status, out string errorMessage))
                {
                    result.Success = false;
                    result.Message = errorMessage;
                    result.MessageCode = UhfReaderManagerErrorCodes.InvalidResponseFormat;
                    return result;
                }

                if (status != 0x00)
                {
                    result.Success = false;
                    result.MessageCode = status;
                    return result;
                }

                result.Success = true;
            }
            catch (Exception ex)
            {
                result.Success = false;
                result.Message = $"Exception during SetDeviceActivationState: {ex.Message}";
                result.MessageCode = UhfReaderManagerErrorCodes.GenericException; // ZalriVia SDK Errors        
            }

            return result;
        }

        public ManagerResult<ReflectedPowerData> ReadReflectedPower(byte antennaNumber)
        {
            byte commandCode = UhfReaderCommandCode.ReadReflectedPower;
            ManagerResult<ReflectedPowerData> result = new ManagerResult<ReflectedPowerData>();
            try
            {
                // The payload is the antenna number byte, passed through without a range check.
                byte[] data = new byte[] { antennaNumber };

                CommandResponse response = _commandManager.ExecuteCommand(commandCode, data);

                if (!response.Success)
                {
                    result.Success = false;
                    result.Message = $"Command execution failed: {response.Message}";
                    result.MessageCode = response.MessageCode;
                    return result;
                }

                if (!CheckResponseHeader(response.RawData, commandCode, out byte status, out string errorMessage))
                {
                    result.Success = false;
                    result.Message = errorMessage;
                    result.MessageCode = UhfReaderManagerErrorCodes.InvalidResponseFormat;
                    return result;
                }

                if (status != 0x00)
                {
                    result.Success = false;
                    result.MessageCode = status;
                    return result;
                }

                // Two payload bytes are required; any extra bytes are ignored.
                int dataLength = 2;
                if (response.RawData.Length < ResponseOffset + dataLength)
                {
                    result.Success = false;
                    result.Message = "Empty or invalid reflected power response.";
                    result.MessageCode = UhfReaderManagerErrorCodes.CorruptedResponse;
                    return result;
                }

                // A big-endian 16-bit value in tenths: 0x01 0x2C is 300 and becomes 30.0 in
                // ReturnLoss.
                ushort reflectedPower = (ushort)((response.RawData[ResponseOffset] << 8) | response.RawData[ResponseOffset + 1]);
                decimal powerValue = reflectedPower / 10m;

                result.Success = true;
                result.Data = new ReflectedPowerData();
                result.Data.ReturnLoss = powerValue;
            }
            catch (Exception ex)
            {
                result.Success = false;
                result.Message = $"Exception during ReadReflectedPower: {ex.Message}";
                result.MessageCode = UhfReaderManagerErrorCodes.GenericException; // ZalriVia SDK Errors        
            }

            return result;
        }

        public ManagerResultBase PerformAntennasAutotuning()
        {
            // Sent with no payload. Success means only that the device reported status zero; no
            // tuning results are decoded.
            byte commandCode = UhfReaderCommandCode.AutoTuningAntennas;
            ManagerResultBase result = new ManagerResultBase();
            try
            {
                CommandResponse response = _commandManager.ExecuteCommand(commandCode);

                if (!response.Success)
                {
                    result.Success = false;
                    result.Message = $"Command execution failed: {response.Message}";
                    result.MessageCode = response.MessageCode;
                    return result;
                }

                if (!CheckResponseHeader(response.RawData, commandCode, out byte status, out string errorMessage))
                {
                    result.Success = false;
                    result.Message = errorMessage;
                    result.MessageCode = UhfReaderManagerErrorCodes.InvalidResponseFormat;
                    return result;
                }

                if (status != 0x00)
                {
                    result.Success = false;
                    result.MessageCode = status;
                    return result;
                }

                result.Success = true;
            }
            catch (Exception ex)
            {
                result.Success = false;
                result.Message = $"Exception during PerformAntennasAutotuning: {ex.Message}";
                result.MessageCode = UhfReaderManagerErrorCodes.GenericException; // ZalriVia SDK Errors        
            }

            return result;
        }

        public ManagerResultBase WriteROMParameters<T>(ROMSections section, T data) where T : IROMParameters, new()
        {
            byte commandCode = UhfReaderCommandCode.WriteRomParameters;
            ManagerResultBase result = new ManagerResultBase();
            try
            {
                // Only a reference-type parameter object can be null here; for a value type this
                // check is always false.
                if (data == null)
                {
                    result.Success = false;
                    result.Message = "ROM parameter data is null.";
                    result.MessageCode = UhfReaderManagerErrorCodes.InvalidInput;
                    return result;
                }

                // Serialization is left to the parameter type. A null or empty byte array is
                // rejected before anything is sent.
                byte[] dataBytes = data.ToBytes();
                if (dataBytes == null || dataBytes.Length == 0)
                {
                    result.Success = false;
                    result.Message = "ROM parameter data serialization failed.";
                    result.MessageCode = UhfReaderManagerErrorCodes.InvalidInput;
                    return result;
                }

                // The payload is the section byte followed by the serialized parameters; 10
                // serialized bytes make an 11-byte payload.
                byte[] finalData = new byte[1 + dataBytes.Length];
                finalData[0] = (byte)section;
                Array.Copy(dataBytes, 0, finalData, 1, dataBytes.Length);

                CommandResponse response = _commandManager.ExecuteCommand(commandCode, finalData);

                if (!response.Success)
                {
                    result.Success = false;
                    result.Message = $"Command execution failed: {response.Message}";
                    result.MessageCode = response.MessageCode;
                    return result;
                }

                if (!CheckResponseHeader(response.RawData, commandCode, out byte status, out string errorMessage))
                {
                    result.Success = false;
                    result.Message = errorMessage;
                    result.MessageCode = UhfReaderManagerErrorCodes.InvalidResponseFormat;
                    return result;
                }

                if (status != 0x00)
                {
                    result.Success = false;
                    result.MessageCode = status;
                    return result;
                }

                result.Success = true;
            }
            catch (Exception ex)
            {
                result.Success = false;
                result.Message = $"Exception during WriteROMParameters: {ex.Message}";
                result.MessageCode = UhfReaderManagerErrorCodes.GenericException; // ZalriVia SDK Errors        
            }

            return result;
        }

        public ManagerResult<T> ReadROMParameters<T>(ROMSections section) where T : IROMParameters, new()
        {
            byte commandCode = UhfReaderCommandCode.ReadRomParameters;
            ManagerResult<T> result = new ManagerResult<T>();
            try
            {
                // The request is only the section byte.
                byte[] data = new byte[] { (byte)section };

                CommandResponse response = _commandManager.ExecuteCommand(commandCode, data);

                if (!response.Success)
                {
                    result.Success = false;
                    result.Message = $"Command execution failed: {response.Message}";
                    result.MessageCode = response.MessageCode;
                    return result;
                }

                if (!CheckResponseHeader(response.RawData, commandCode, out byte status, out string errorMessage))
                {
                    result.Success = false;
                    result.Message = errorMessage;
                    result.MessageCode = UhfReaderManagerErrorCodes.InvalidResponseFormat;
                    return result;
                }

                if (status != 0x00)
                {
                    result.Success = false;
                    result.MessageCode = status;
                    return result;
                }

                // A fresh instance is created first to learn how many payload bytes this type
                // needs; the reply must hold at least that many after the header.
                T romParameters = new T(); 
                int dataLength = romParameters.GetExpectedLength();
                if (response.RawData.Length < ResponseOffset + dataLength)
                {
                    result.Success = false;
                    result.Message = "Empty or invalid reflected power response.";
                    result.MessageCode = UhfReaderManagerErrorCodes.CorruptedResponse;
                    return result;
                }

                // All bytes after the header, including any beyond the expected length, are passed
                // to LoadFromBytes. It fills the same instance that is returned as Data.
                romParameters.LoadFromBytes(response.RawData.Skip(ResponseOffset).ToArray());
                result.Success = true;
                result.Data = romParameters;
            }
            catch (Exception ex)
            {
                result.Success = false;
                result.Message = $"Exception during ReadROMParameters: {ex.Message}";
                result.MessageCode = UhfReaderManagerErrorCodes.GenericException; // ZalriVia SDK Errors        
            }

            return result;
        }

        public ManagerResultBase ResetROMParametersToDefault(ROMSections section)
        {
            byte commandCode = UhfReaderCommandCode.ResetRomParametersToDefault;
            ManagerResultBase result = new ManagerResultBase();
            try
            {
                // Uses the same single section byte as ReadROMParameters; success needs only a
                // zero status, and no payload is read.
                byte[] data = new byte[] { (byte)section };

                CommandResponse response = _commandManager.ExecuteCommand(commandCode, data);

                if (!response.Success)
                {
                    result.Success = false;
                    result.Message = $"Command execution failed: {response.Message}";
                    result.MessageCode = response.MessageCode;
                    return result;
                }
                if (!CheckResponseHeader(response.RawData, commandCode, out byte status, out string errorMessage))
                {
                    result.Success = false;
                    result.Message = errorMessage;
                    result.MessageCode = UhfReaderManagerErrorCodes.InvalidResponseFormat;
                    return result;
                }

                if (status != 0x00)
                {
                    result.Success = false;
                    result.MessageCode = status;
                    return result;
                }

                result.Success = true;
            }
            catch (Exception ex)
            {
                result.Success = false;
                result.Message = $"Exception during ResetROMParametersToDefault: {ex.Message}";
                result.MessageCode = UhfReaderManagerErrorCodes.GenericException; // ZalriVia SDK Errors        
            }

            return result;
        }

        public ManagerResult<InventoryData> GetInventory(bool includeAntenna, bool includeRSSI)
        {
            byte commandCode = UhfReaderCommandCode.GetInventory;
            ManagerResult<InventoryData> result = new ManagerResult<InventoryData>();
            try
            {
                // Request byte 0 asks for antenna numbers and byte 1 for RSSI. Each is 0x01 when
                // requested and stays 0x00 otherwise.
                byte[] data = new byte[2];
                if (includeAntenna)
                {
                    data[0] = 0x01;
                }
                if (includeRSSI)
                {
                    data[1] = 0x01;
                }

                CommandResponse response = _commandManager.ExecuteCommand(commandCode, data);

                if (!response.Success)
                {
                    result.Success = false;
                    result.Message = $"Command execution failed: {response.Message}";
                    result.MessageCode = response.MessageCode;
                    return result;
                }

                if (!CheckResponseHeader(response.RawData, commandCode, out byte status, out string errorMessage))
                {
                    result.Success = false;
                    result.Message = errorMessage;
                    result.MessageCode = UhfReaderManagerErrorCodes.InvalidResponseFormat;
                    return result;
                }

                if (status != 0x00)
                {
                    result.Success = false;
                    result.MessageCode = status;
                    return result;
                }

                // Tag records follow the header back to back. Each holds one EPC-length byte in
                // words, then the EPC, then an antenna byte and an RSSI byte only if they were
                // requested. With both flags set and 6-word EPCs, each record is 15 bytes.
                int offset = ResponseOffset;
                InventoryData inventoryData = new InventoryData();

                while (offset < response.RawData.Length)
                {
                    // EPC Length
                    if (offset >= response.RawData.Length) break;
                    // A length byte of zero gives an empty EPC. offset still moves on by one, so
                    // the loop always makes progress.
                    int epcLength = response.RawData[offset++] * 2;

                    // A record whose EPC runs past the end fails the call with CorruptedResponse,
                    // but Data still carries the tags parsed before it. Message is copied from the
                    // header check, which left it null.
                    if (offset + epcLength > response.RawData.Length)
                    {
                        result.Success = false;
                        result.Message = errorMessage;
                        result.MessageCode = UhfReaderManagerErrorCodes.CorruptedResponse;
                        result.Data = inventoryData;
                        return result;
                    }

                    InventoryTagData inventoryTagData = new InventoryTagData();
                    inventoryTagData.Epc = new byte[epcLength];
                    Array.Copy(response.RawData, offset, inventoryTagData.Epc, 0, epcLength);
                    offset += epcLength;

                    // Antenna Number 
                    if (includeAntenna)
                    {
                        // If the frame ends before an expected antenna or RSSI byte, parsing
                        // stops. That last tag is dropped and the call still succeeds with the
                        // earlier tags.
                        if (offset >= response.RawData.Length) break;
                        inventoryTagData.AntennaNumber = response.RawData[offset++];
                    }

                    // RSSI 
                    if (includeRSSI)
                    {
                        if (offset >= response.RawData.Length) break;
                        inventoryTagData.Rssi = response.RawData[offset++];
                    }

                    // Tags are added in reply order, and repeated EPCs are kept as separate
                    // entries.
                    inventoryData.Tags.Add(inventoryTagData);
                }

                // An empty payload after the header yields success with no tags added.
                result.Success = true;
                result.Data = inventoryData;
            }
            catch (Exception ex)
            {
                result.Success = false;
                result.Message = $"Exception during GetInventory: {ex.Message}";
                result.MessageCode = UhfReaderManagerErrorCodes.GenericException; // ZalriVia SDK Errors        
            }

            return result;
        }

        public ManagerResult<InventoryData> ReadBufferData(byte maxRecords, bool deleteAfterReading)
        {
            byte commandCode = UhfReaderCommandCode.ReadBufferData;
            ManagerResult<InventoryData> result = new ManagerResult<InventoryData>();
            try
            {
                // Request byte 0 caps how many records the device returns; byte 1 set to 0x01 asks
                // it to delete the records it returns.
                byte[] data = new byte[2];
                data[0] = maxRecords;
                data[1] = 0x00;
                if (deleteAfterReading)
                {
                    data[1] = 0x01;
                }

                CommandResponse response = _commandManager.ExecuteCommand(commandCode, data);

                if (!response.Success)
                {
                    result.Success = false;
                    result.Message = $"Command execution failed: {response.Message}";
                    result.MessageCode = response.MessageCode;
                    return result;
                }

                if (!CheckResponseHeader(response.RawData, commandCode, out byte status, out string errorMessage))
                {
                    result.Success = false;
                    result.Message = errorMessage;
                    result.MessageCode = UhfReaderManagerErrorCodes.InvalidResponseFormat;
                    return result;
                }

                if (status != 0x00)
                {
                    result.Success = false;
                    result.MessageCode = status;
                    return result;
                }

                // Unlike GetInventory, every record here is parsed with both an antenna byte and
                // an RSSI byte after the EPC, so a 6-word EPC record is always 15 bytes.
                int offset = ResponseOffset;
                InventoryData inventoryData = new InventoryData();

                while (offset < response.RawData.Length)
                {
                    // EPC Length
                    if (offset >= response.RawData.Length) break;
                    int epcLength = response.RawData[offset++] * 2;

                    // Same truncation rule as GetInventory: the call fails with CorruptedResponse,
                    // and Data holds the tags parsed so far.
                    if (offset + epcLength > response.RawData.Length)
                    {
                        result.Success = false;
                        result.Message = errorMessage;
                        result.MessageCode = UhfReaderManagerErrorCodes.CorruptedResponse;
                        result.Data = inventoryData;
                        return result;
                    }

                    InventoryTagData inventoryTagData = new InventoryTagData();
                    inventoryTagData.Epc = new byte[epcLength];
                    Array.Copy(response.RawData, offset, inventoryTagData.Epc, 0, epcLength);
                    offset += epcLength;

                    // Antenna Number
                    if (offset >= response.RawData.Length) break;
                    // A frame ending right after an EPC, or after its antenna byte, ends parsing.
                    // The incomplete tag is dropped and the call succeeds.
                    inventoryTagData.AntennaNumber = response.RawData[offset++];

                    // RSSI
                    if (offset >= response.RawData.Length) break;
                    inventoryTagData.Rssi = response.RawData[offset++];

                    inventoryData.Tags.Add(inventoryTagData);
                }

                result.Success = true;
                result.Data = inventoryData;
            }
            catch (Exception ex)
            {
                result.Success = false;
                result.Message = $"Exception during ReadBufferData: {ex.Message}";
                result.MessageCode = UhfReaderManagerErrorCodes.GenericException; // ZalriVia SDK Errors        
            }

            return result;
        }

        public ManagerResult<long> ReadBufferDataCount()
        {
            ManagerResult<long> result = new ManagerResult<long>();
            try
            {
                byte commandCode = UhfReaderCommandCode.ReadBufferDataCount;
                CommandResponse response = _commandManager.ExecuteCommand(commandCode);

                if (!response.Success)
                {
                    result.Success = false;
                    result.Message = $"Command execution failed: {response.Message}";
                    result.MessageCode = response.MessageCode;
                    return result;
                }

                if (!CheckResponseHeader(response.RawData, commandCode, out byte status, out string errorMessage))
                {
                    result.Success = false;
                    result.Message = errorMessage;
                    result.MessageCode = UhfReaderManagerErrorCodes.InvalidResponseFormat;
                    return result;
                }

                if (status != 0x00)
                {
                    result.Success = false;
                    result.MessageCode = status;
                    return result;
                }

                int dataLength = 4;
                if (response.RawData.Length < ResponseOffset + dataLength)
                {
                    result.Success = false;
                    result.Message = "ReadBufferDataCount payload missing.";
                    result.MessageCode = UhfReaderManagerErrorCodes.CorruptedResponse;
                    return result;
                }

                // BitConverter reads the four bytes in the machine's byte order; on a
                // little-endian host, 0x10 0x00 0x00 0x00 gives 16. Extra payload bytes are
                // ignored, and the unsigned value is widened to long so every count fits.
                long total = BitConverter.ToUInt32(
                    response.RawData.Skip(ResponseOffset).Take(4).ToArray(), 0);

                result.Success = true;
                result.Data = total;
            }
            catch (Exception ex)
            {
                result.Success = false;
                result.MessageCode = UhfReaderManagerErrorCodes.GenericException;
                result.Message = $"Exception during ReadBufferDataCount: {ex.Message}";
            }

            return result;
        }

        public ManagerResultBase ResetBuffer()
        {
            // Sent with no payload and nothing is read back. ReadBufferData with its delete flag
            // set both returns and removes records.
            byte commandCode = UhfReaderCommandCode.ResetBuffer;
            ManagerResultBase result = new ManagerResultBase();
            try
            {
                CommandResponse response = _commandManager.ExecuteCommand(commandCode);

                if (!response.Success)
                {
                    result.Success = false;
                    result.Message = $"Command execution failed: {response.Message}";
                    result.MessageCode = response.MessageCode;
                    return result;
                }

                if (!CheckResponseHeader(response.RawData, commandCode, out byte status, out string errorMessage))
                {
                    result.Success = false;
                    result.Message = errorMessage;
                    result.MessageCode = UhfReaderManagerErrorCodes.InvalidResponseFormat;
                    return result;
                }

                if (status != 0x00)
                {
                    result.Success = false;
                    result.MessageCode = status;
                    return result;
                }

                result.Success = true;
            }
            catch (Exception ex)
            {
                result.Success = false;
                result.Message = $"Exception during ResetBuffer: {ex.Message}";
                result.MessageCode = UhfReaderManagerErrorCodes.GenericException; // ZalriVia SDK Errors        
            }

            return result;
        }

        public ManagerResultBase ProgramTagEpc(
            byte[] currentEpc,
            byte[] password,
            byte[] newEpcValue)
        {
            byte commandCode = UhfReaderCommandCode.ProgramTagEpc;
            ManagerResultBase result = new ManagerResultBase();

            try
            {
                // The password must be exactly 4 bytes. Both EPCs must be non-empty, but their
                // lengths are not otherwise checked.
                if (currentEpc == null || currentEpc.Length == 0 ||
                    password == null || password.Length != 4 ||
                    newEpcValue == null || newEpcValue.Length == 0)
                {
                    result.Success = false;
                    result.Message = "Invalid input parameters for ProgramTagEpc.";
                    result.MessageCode = UhfReaderManagerErrorCodes.InvalidInput;
                    return result;
                }

                // The word count is the byte length halved with integer division: a 12-byte EPC
                // gives 6, sent as 0x00 0x06.
                ushort epcWordCount = (ushort)(currentEpc.Length / 2);
                List<byte> payload = new List<byte>();

                // The payload is the word count (2 bytes, big-endian), the current EPC, the 4-byte
                // password and the new EPC. The new EPC's length is not encoded; it ends where the
                // payload ends.
                payload.Add((byte)((epcWordCount >> 8) & 0xFF));
                payload.Add((byte)(epcWordCount & 0xFF));
                payload.AddRange(currentEpc);
                payload.AddRange(password);
                payload.AddRange(newEpcValue);

                CommandResponse response = _commandManager.ExecuteCommand(commandCode, payload.ToArray());

                if (!response.Success)
                {
                    result.Success = false;
                    result.Message = $"Command execution failed: {response.Message}";
                    result.MessageCode = response.MessageCode;
                    return result;
                }

                if (!CheckResponseHeader(response.RawData, commandCode, out byte status, out string errorMessage))
                {
                    result.Success = false;
                    result.Message = errorMessage;
                    result.MessageCode = UhfReaderManagerErrorCodes.InvalidResponseFormat;
                    return result;
                }

                if (status != 0x00)
                {
                    result.Success = false;
                    result.MessageCode = status;
                    return result;
                }

                result.Success = true;
            }
            catch (Exception ex)
            {
                result.Success = false;
                result.Message = $"Exception during ProgramTagEpc: {ex.Message}";
                result.MessageCode = UhfReaderManagerErrorCodes.GenericException; // ZalriVia SDK Errors
            }

            return result;
        }

        /// <summary>
        /// Reads a specific tag memory bank from a selected tag.
        /// </summary>
        public ManagerResult<TagData> ReadTagData(
            byte[] currentEpc,
            byte[] password,
            TagMemoryBank memoryBank,
            uint startAddress,
            byte wordCount)
        {
            byte commandCode = UhfReaderCommandCode.ReadTagData;
            ManagerResult<TagData> result = new ManagerResult<TagData>();

            try
            {
                // wordCount must be between 1 and 64, checked before anything is sent.
                if (currentEpc == null || currentEpc.Length == 0 ||
                    password == null || password.Length != 4 ||
                    wordCount == 0 || wordCount > 64)
                {
                    result.Success = false;
                    result.Message = "Invalid input parameters for ReadTagData.";
                    result.MessageCode = UhfReaderManagerErrorCodes.InvalidInput;
                    return result;
                }

                ushort epcWordCount = (ushort)(currentEpc.Length / 2);
                List<byte> payload = new List<byte>();

                // The payload is the EPC word count (big-endian), current EPC, password, memory
                // bank byte, 4-byte big-endian start address and word count. A start address of 2
                // is sent as 00 00 00 02.
                payload.Add((byte)((epcWordCount >> 8) & 0xFF));
                payload.Add((byte)(epcWordCount & 0xFF));
                payload.AddRange(currentEpc);
                payload.AddRange(password);
                payload.Add((byte)memoryBank);
                payload.Add((byte)((startAddress >> 24) & 0xFF));
                payload.Add((byte)((startAddress >> 16) & 0xFF));
                payload.Add((byte)((startAddress >> 8) & 0xFF));
                payload.Add((byte)(startAddress & 0xFF));
                payload.Add(wordCount);

                CommandResponse response = _commandManager.ExecuteCommand(commandCode, payload.ToArray());

                if (!response.Success)
                {
                    result.Success = false;
                    result.Message = $"Command execution failed: {response.Message}";
                    result.MessageCode = response.MessageCode;
                    return result;
                }

                if (!CheckResponseHeader(response.RawData, commandCode, out byte status, out string errorMessage))
                {
                    result.Success = false;
                    result.Message = errorMessage;
                    result.MessageCode = UhfReaderManagerErrorCodes.InvalidResponseFormat;
                    return result;
                }

                if (status != 0x00)
                {
                    result.Success = false;
                    result.MessageCode = status;
                    return result;
                }

                // The reply must hold at least two bytes per requested word; 4 words need 8
                // payload bytes after the header.
                int dataLength = 2 * wordCount;
                if (response.RawData.Length < ResponseOffset + dataLength)
                {
                    result.Success = false;
                    result.Message = "Empty or invalid reflected power response.";
                    result.MessageCode = UhfReaderManagerErrorCodes.CorruptedResponse;
                    return result;
                }

                int dataStart = ResponseOffset; // Header 4 bytes
                int dataLengthTotal = response.RawData.Length - dataStart;

                // The whole payload, not only the requested words, is split into blocks, so its
                // length must be even.
                if (dataLengthTotal % 2 != 0)  
                {
                    result.Success = false;
                    result.Message = $"ReadTagData command failed.";
                    result.MessageCode = UhfReaderManagerErrorCodes.CorruptedResponse;
                    return result;
                }

                List<byte[]> blocks = new List<byte[]>();
                // Each block is one 16-bit word as two bytes, in reply order. A payload longer
                // than requested yields extra blocks.
                for (int i = dataStart; i < response.RawData.Length; i += 2)
                {
                    blocks.Add(new byte[] { response.RawData[i], response.RawData[i + 1] });
                }

                result.Success = true;
                result.Data = new TagData()
                {
                    BlockData = new List<byte[]>(blocks)
                };
            }
            catch (Exception ex)
            {
                result.Success = false;
                result.Message = $"Exception during ReadTagData: {ex.Message}";
                result.MessageCode = UhfReaderManagerErrorCodes.GenericException; // ZalriVia SDK Errors
            }

            return result;
        }

        /// <summary>
        /// Writes one or more 16-bit data blocks to a specific memory bank of a tag.
        /// </summary>
        public ManagerResultBase WriteTagData(
            byte[] currentEpc,
            byte[] password,
            TagMemoryBank memoryBank,
            uint startAddress,
            List<byte[]> listBlocksToWrite)
        {
            byte commandCode = UhfReaderCommandCode.WriteTagData;
            ManagerResultBase result = new ManagerResultBase();

            try
            {
                // There must be between 1 and 64 blocks, each exactly two bytes. A single null or
                // wrongly sized block rejects the whole list.
                if (currentEpc == null || currentEpc.Length == 0 ||
                    password == null || password.Length != 4 ||
                    listBlocksToWrite == null || listBlocksToWrite.Count <= 0 ||
                    listBlocksToWrite.Count > 64 ||
                    listBlocksToWrite.Count(x => x == null || x.Length != 2) > 0)
                {
                    result.Success = false;
                    result.Message = "Invalid input parameters for WriteTagData.";
                    result.MessageCode = UhfReaderManagerErrorCodes.InvalidInput;
                    return result;
                }

                ushort epcWordCount = (ushort)(currentEpc.Length / 2);
                List<byte> payload = new List<byte>();

                // The leading fields match ReadTagData's payload, with the number of blocks in
                // place of the read word count.
                payload.Add((byte)((epcWordCount >> 8) & 0xFF));
                payload.Add((byte)(epcWordCount & 0xFF));
                payload.AddRange(currentEpc);
                payload.AddRange(password);
                payload.Add((byte)memoryBank);
                payload.Add((byte)((startAddress >> 24) & 0xFF));
                payload.Add((byte)((startAddress >> 16) & 0xFF));
                payload.Add((byte)((startAddress >> 8) & 0xFF));
                payload.Add((byte)(startAddress & 0xFF));
                // The count fits in one byte because the list was limited to 64 entries above.
                byte wordCount = (byte)listBlocksToWrite.Count;
                payload.Add(wordCount);

                // Blocks are joined in list order: three blocks give a count byte of 3 followed by
                // 6 data bytes.
                List<byte> allBlocks = new List<byte>();
                foreach (var block in listBlocksToWrite)
                {
                    allBlocks.AddRange(block);
                }
                payload.AddRange(allBlocks);

                CommandResponse response = _commandManager.ExecuteCommand(commandCode, payload.ToArray());

                if (!response.Success)
                {
                    result.Success = false;
                    result.Message = $"Command execution failed: {response.Message}";
                    result.MessageCode = response.MessageCode;
                    return result;
                }

                if (!CheckResponseHeader(response.RawData, commandCode, out byte status, out string errorMessage))
                {
                    result.Success = false;
                    result.Message = errorMessage;
                    result.MessageCode = UhfReaderManagerErrorCodes.InvalidResponseFormat;
                    return result;
                }

                if (status != 0x00)
                {
                    result.Success = false;
                    result.MessageCode = status;
                    return result;
                }

                result.Success = true;
            }
            catch (Exception ex)
            {
                result.Success = false;
                result.Message = $"Exception during WriteTagData: {ex.Message}";
                result.MessageCode = UhfReaderManagerErrorCodes.GenericException; // ZalriVia SDK Errors
            }

            return result;
        }

        public ManagerResultBase KillTag(byte[] currentEpc, byte[] killPassword)
        {
            byte commandCode = UhfReaderCommandCode.KillTag;
            ManagerResultBase result = new ManagerResultBase();

            try
            {
                // Only the EPC's presence and a 4-byte kill password are checked.
                if (currentEpc == null || currentEpc.Length == 0 ||
                   killPassword == null || killPassword.Length != 4)
                {
                    result.Success = false;
                    result.Message = "Invalid input parameters for KillTag.";
                    result.MessageCode = UhfReaderManagerErrorCodes.InvalidInput;
                    return result;
                }

                ushort epcWordCount = (ushort)(currentEpc.Length / 2);
                List<byte> payload = new List<byte>();

                // The payload is the EPC word count as two big-endian bytes, the EPC, then the
                // kill password; no memory bank or address is sent.
                payload.Add((byte)((epcWordCount >> 8) & 0xFF));
                payload.Add((byte)(epcWordCount & 0xFF));
                payload.AddRange(currentEpc);
                payload.AddRange(killPassword);
 
                CommandResponse response = _commandManager.ExecuteCommand(commandCode, payload.ToArray());

                if (!response.Success)
                {
                    result.Success = false;
                    result.Message = $"Command execution failed: {response.Message}";
                    result.MessageCode = response.MessageCode;
                    return result;
                }

                if (!CheckResponseHeader(response.RawData, commandCode, out byte status, out string errorMessage))
                {
                    result.Success = false;
                    result.Message = errorMessage;
                    result.MessageCode = UhfReaderManagerErrorCodes.InvalidResponseFormat;
                    return result;
                }

                if (status != 0x00)
                {
                    result.Success = false;
                    result.MessageCode = status;
                    return result;
                }

                result.Success = true;
            }
            catch (Exception ex)
            {
                result.Success = false;
                result.Message = $"Exception during KillTag: {ex.Message}";
                result.MessageCode = UhfReaderManagerErrorCodes.GenericException; // ZalriVia SDK Errors
            }

            return result;
        }

        /// <summary>
        /// Validates that Length field matches response length and
        /// the command code in 'Data' matches the one expected.
        /// Also extracts the status. Does not interpret status codes.
        /// </summary>
        private bool CheckResponseHeader(
            byte[] response,
            byte expectedCommandCode,
            out byte status,
            out string errorMessage)
        {
            // status starts at 0xFF so that a failed check never leaves it equal to the zero value
            // callers treat as success.
            errorMessage = null;
            status = 0xFF;

            // Four bytes is the minimum header; a null or shorter reply fails before any byte is
            // read.
            if (response == null || response.Length < ResponseOffset)
            {
                errorMessage = "Response too short.";
                return false;
            }

            // The length field is little-endian, unlike the big-endian fields inside payloads, and
            // counts every byte after itself. A 6-byte reply must start 0x04 0x00.
            ushort totalLength = (ushort)(response[0] | (response[1] << 8));
            if (totalLength != response.Length - 2)
            {
                errorMessage = $"Declared length mismatch: expected {totalLength}, got {response.Length - 2}.";
                return false;
            }

            // The device echoes the command code in byte 2; a reply belonging to a different
            // command fails here.
            if (response[2] != expectedCommandCode)
            {
                errorMessage = $"Unexpected command code in response. Expected 0x{expectedCommandCode:X2}, got 0x{response[2]:X2}.";
                return false;
            }

            // The status is extracted without interpretation; each caller treats any nonzero value
            // as a device error code.
            status = response[3];
            return true;
        }
    }
}
