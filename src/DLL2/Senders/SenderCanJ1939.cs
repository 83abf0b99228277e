/*
 * Sends command bytes to one ECU over a PCAN channel using J1939 29-bit identifiers, and waits for
 * the ECU's reply. Connect initializes the channel and starts ReceiveLoop on a background thread;
 * Disconnect stops that thread and releases the channel. ExecuteCommand builds a PF 239 identifier
 * and passes it to DoWork. DoWork writes a single frame for up to 8 bytes, or runs an RTS/CTS
 * transfer for longer data, then waits up to 10 seconds for either a single-frame reply or an
 * RTS-started multi-packet reply. SpontaneousListenerEnabled decides which thread reads the
 * hardware. When it is true, ReceiveLoop queues frames addressed to the master for DoWork and
 * raises broadcast frames and finished BAM transfers as events. When it is false, ReceiveLoop
 * idles and DoWork reads the channel directly.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using Peak.Can.Basic.BackwardCompatibility;
using ElsaBex.DLL2.Senders.CanJ1939; // Namespace per enum

namespace ElsaBex.DLL2.Senders
{
    public class SenderCanJ1939 : ISender
    {
        public SenderCanJ1939Channel Channel { get; private set; } = SenderCanJ1939Channel.USBBUS1;
        public SenderCanJ1939Baudrate BaudRate { get; private set; } = SenderCanJ1939Baudrate.BAUD_250K;

        private Thread _receiveThread;
        /// <summary>
        /// Only ReceiveLoop fills this queue, and only while SpontaneousListenerEnabled is true. It
        /// receives PDU1 frames whose PS byte equals MasterAddress, from any source. DoWork empties
        /// it before each command and reads it through ReadWrapper.
        /// </summary>
        private readonly BlockingCollection<TPCANMsg> _responseQueue = new BlockingCollection<TPCANMsg>();
        private bool _listening = false;

        // Buffer to track incoming BAM (Broadcast Announce Message) streams.
        // J1939 broadcasts large data by splitting it into TP.DT frames. We must reconstruct them.
        private readonly Dictionary<byte, IncomingBam> _bamBuffer = new Dictionary<byte, IncomingBam>();

        /// <summary>
        /// Holds the state of one BAM transfer, keyed by source address in _bamBuffer. PS and PF
        /// hold bytes 5 and 6 of the announced PGN, and they decide how the finished payload is
        /// raised.
        /// </summary>
        private class IncomingBam
        {
            public byte SourceAddress { get; set; } // The sender
            public ushort PS { get; set; }
            public ushort PF { get; set; }
            public int ExpectedBytes { get; set; } // Total size of payload
            public int ExpectedPackets { get; set; } // Total number of frames to expect
            public List<byte> Data = new List<byte>(); // The reassembled payload
            public DateTime Expiration = DateTime.Now.AddSeconds(2); // Timeout guard
        }

        // --- J1939 Protocol Definitions ---
        public const byte CM_CTRL_RTS = 16;
        public const byte CM_CTRL_CTS = 17;
        public const byte CM_CTRL_ACK = 19;
        public const byte CM_CTRL_BAM = 32; // Broadcast Announce Message start
        public const byte CM_CTRL_ABORT = 255;

        /// <summary>
        /// These are PF values, found in bits 16 to 23 of the identifier. Values below 240 are
        /// PDU1, where PS is a destination address; values of 240 and up are PDU2.
        /// </summary>
        public const byte PDU_TYPE_CM = 236;  // Connection Mgmt (RTS, CTS, BAM)
        public const byte PDU_TYPE_TP = 235;  // Transport Protocol (DT - Data Transfer)
        public const byte PDU_TYPE_CUSTOM_1 = 239; // PDU1 Addressing
        public const byte PDU_TYPE_CUSTOM_2 = 255; // PDU2 Broadcast

        /// <summary>
        /// This is set true only by a successful Connect, and set false by a successful Disconnect,
        /// which DoWork also calls on an exception. ExecuteCommand refuses to send while it is
        /// false.
        /// </summary>
        public bool IsConnected { get; private set; }

        /// <summary>
        /// The event is raised on the receive thread, and only while SpontaneousListenerEnabled is
        /// true. Handlers run on that thread, and no further frames are read until they return.
        /// </summary>
        public event EventHandler<SenderMessageReceivedEventArgs> SpontaneousMessageReceived;

        // Properties to allow the Delegating Kernel to identify which of its internal senders received a message
        public byte ECUAddress { get; private set; }
        public byte MasterAddress { get; private set; }
        /// <summary>
        /// When true, the receive thread reads every frame and passes replies to DoWork through
        /// _responseQueue. When false, the receive thread idles and DoWork reads the channel
        /// itself. Changing it during a command switches DoWork's source at its next read.
        /// </summary>
        public bool SpontaneousListenerEnabled { get; set; }
        public byte DefaultPriority { get; private set; }

        /// <summary>
        /// The constructor only stores settings; the hardware is untouched until Connect.
        /// DefaultPriority is used whenever a command carries no CustomPriority.
        /// </summary>
        public SenderCanJ1939(byte masterAddress, byte ecuAddress, SenderCanJ1939Baudrate baudRate, SenderCanJ1939Channel channel, byte defaultPriority = 7)
        {
            ECUAddress = ecuAddress;
            MasterAddress = masterAddress;
            BaudRate = baudRate;
            Channel = channel;
            DefaultPriority = defaultPriority;
        }

        /// <summary>
        /// Overload resolution follows the static type. A J1939 command passed as
        /// ISenderCommandData therefore loses its CustomPriority here and is sent with
        /// DefaultPriority.
        /// </summary>
        public ExecuteCommandResult ExecuteCommand(ISenderCommandData commandData)
        {
            ExecuteCommandDataCanJ1939 canCommand = new ExecuteCommandDataCanJ1939
            {
                Data = commandData.Data,
                CustomPriority = null
            };
            return ExecuteCommand(canCommand);
        }

        public ExecuteCommandResult ExecuteCommand(ExecuteCommandDataCanJ1939 commandData)
        {
            try
            {
                if (!IsConnected)
                {
                    return new ExecuteCommandResult { Success = false, MessageCode = -91, Message = "Unconnected" };
                }

                // Calculate 29-bit CAN ID: Priority | PDU Type (8 bits) | PDU Specific (8 bits) | Source Address (8 bits)
                byte priority = commandData.CustomPriority ?? DefaultPriority;
                // PS carries the ECU as destination and SA carries the master. With priority 7,
                // ECU 0x01 and master 0xF9, the identifier is 0x1CEF01F9.
                uint id29 = GetId29(PDU_TYPE_CUSTOM_1, priority, ECUAddress, MasterAddress);

                CanTaskData taskData = new CanTaskData { Id29 = id29 };

                List<byte> rawData = new List<byte>();
                // A null Data throws here and returns code -99 through the catch below. The copy
                // gives DoWork its own array, separate from the caller's.
                rawData.AddRange(commandData.Data);
                taskData.Data = rawData.ToArray();

                CanTaskResult result = DoWork(taskData);

                return new ExecuteCommandResult
                {
                    Success = result.Success,
                    Message = result.Message,
                    MessageCode = result.MessageCode,
                    Data = result.Data
                };
            }
            catch (Exception ex)
            {
                // Failures here come back as results, not exceptions; -91 means not connected, -93
                // no reply in time and -99 an unexpected error.
                return new ExecuteCommandResult { Success = false, MessageCode = -99, Message = "Error: " + ex.Message };
            }
        }

        /// <summary>
        /// If Initialize fails, this stops any receive thread, uninitializes, waits one second and
        /// tries once more. A retry that succeeds adds one second of waiting before starting the
        /// receive thread and one second after, so that path takes about three seconds. The receive
        /// thread starts only when the channel is up.
        /// </summary>
        public bool Connect()
        {

            TPCANStatus initializeResult = PCANBasic.Initialize((ushort)Channel, BaudRate);

            bool waitAfterReInit = false;

            // se inizializzazione fallita, uninizializza, attendi e re-inizializza
            if (initializeResult != TPCANStatus.PCAN_ERROR_OK)
            {
                LogProgress(FormatMsg(MessageType.Error, null, null, $"Errore inizializzazione: {initializeResult}"));
                _listening = false;
                // Join blocks until a running ReceiveLoop sees _listening as false and returns,
                // before the channel is released.
                _receiveThread?.Join();
                // The second Initialize overwrites this result, so it does not affect the outcome.
                initializeResult = PCANBasic.Uninitialize((ushort)Channel);
                Thread.Sleep(1000);
                initializeResult = PCANBasic.Initialize((ushort)Channel, BaudRate);
                if (initializeResult != TPCANStatus.PCAN_ERROR_OK)
                {
                    LogProgress(FormatMsg(MessageType.Error, null, null, $"Errore inizializzazione: {initializeResult}"));
                }
                else
                {
                    waitAfterReInit = true;
                }
            }

            IsConnected = initializeResult == TPCANStatus.PCAN_ERROR_OK;

            // attendi dopo re-inizializzazione
            if (waitAfterReInit)
            {
                Thread.Sleep(1000);
            }

            if (IsConnected)
            {
                _listening = true;
                // Each successful Connect creates a new receive thread. It runs while _listening
                // is true, and as a background thread it does not keep the process alive.
                _receiveThread = new Thread(ReceiveLoop);
                _receiveThread.IsBackground = true;
                _receiveThread.Start();
            }

            // attendi dopo inizializzazione
            if (waitAfterReInit)
            {
                Thread.Sleep(1000);
            }

            return IsConnected;
        }

        /// <summary>
        /// Stops and joins the receive thread before releasing the channel. It returns true when
        /// IsConnected ends false. Calling it when never connected returns true; a failed
        /// Uninitialize returns false and leaves IsConnected true.
        /// </summary>
        public bool Disconnect()
        {
            _listening = false;
            _receiveThread?.Join();

            if (IsConnected && PCANBasic.Uninitialize((ushort)Channel) == TPCANStatus.PCAN_ERROR_OK)
            {
                IsConnected = false;
            }
            return !IsConnected;
        }

        /// <summary>
        /// Gives DoWork one frame from whichever source is active. With the spontaneous listener
        /// on, it waits up to 500 ms on the queue and reports an empty wait as QRCVEMPTY, so
        /// callers handle both modes the same way. Otherwise it reads the channel directly and
        /// drops the timestamp.
        /// </summary>
        private TPCANStatus ReadWrapper(ushort channel, out TPCANMsg msg)
        {
            if (SpontaneousListenerEnabled)
            {
                if (_responseQueue.TryTake(out msg, 500))
                    return TPCANStatus.PCAN_ERROR_OK;

                return TPCANStatus.PCAN_ERROR_QRCVEMPTY;
            }

            TPCANTimestamp timestamp;
            return PCANBasic.Read(channel, out msg, out timestamp);
        }

        /// <summary>
        /// Runs on the background thread until _listening is false. It routes each frame by the PF
        /// byte (bits 16 to 23), the PS byte (bits 8 to 15) and the source address (bits 0 to 7).
        /// Frames that are neither PDU1 to the master nor broadcast are dropped.
        /// </summary>
        private void ReceiveLoop()
        {
            LogProgress(FormatMsg(MessageType.Info, null, null, "ReceiveLoop Start", 0));

            ushort pcanChannel = (ushort)Channel;
            TPCANMsg msg;
            TPCANTimestamp timestamp;

            while (_listening)
            {
                // While the listener is off, DoWork reads the hardware itself, so this thread must
                // not take frames away from it.
                if (!SpontaneousListenerEnabled)
                {
                    // just sleep
                    Thread.Sleep(1);
                    continue;
                }

                TPCANStatus status = PCANBasic.Read(pcanChannel, out msg, out timestamp);

                if (status != TPCANStatus.PCAN_ERROR_OK)
                {
                    Thread.Sleep(1);
                    continue;
                }

                byte pduType = (byte)((msg.ID >> 16) & 0xFF);
                byte pduSpecific = (byte)((msg.ID >> 8) & 0xFF);
                byte sourceAddress = (byte)(msg.ID & 0xFF);

                // PDU1 frames whose PS is MasterAddress are queued whatever their source,
                // including the TP.CM and TP.DT frames of a directed transfer. DoWork filters them
                // by ECUAddress.
                if (pduType < 240 && pduSpecific == MasterAddress)
                {
                    // --- INTERCETTAZIONE DIRETTA (Risposta ricevuta) ---
                    // Non aspettiamo che lo Scheduler asincrono legga la coda.
                    // Lo piazziamo immediatamente nella coda di risposta.
                    _responseQueue.Add(msg);
                    continue;
                }

                // Destinazione broadcast globale (0xFF); in PDU2 (PF 240 and up) PS is the group
                // extension, so every PDU2 frame is a broadcast.
                if (pduSpecific == 255 || pduType >= 240)
                {
                    // J1939 Transport Protocol (TP) support.
                    // EMS and other ECUs send large telemetry via BAM (PGN 60416 = TP.CM).
                    if (pduType == PDU_TYPE_CM || pduType == PDU_TYPE_TP)
                    {
                        // Only a BAM announcement opens a buffer; other TP.CM control bytes sent
                        // to global are ignored. A new BAM from the same source replaces an
                        // unfinished one.
                        if (pduType == PDU_TYPE_CM && msg.DATA[0] == CM_CTRL_BAM)
                        {
                            // The size is stored low byte first. For example, DATA[1] = 0x14 and
                            // DATA[2] = 0x00 give 20 bytes, announced in 3 packets.
                            int totalBytes = msg.DATA[1] | (msg.DATA[2] << 8);
                            int totalPackets = msg.DATA[3];

                            // Bytes 5 and 6 of the announcement are the PGN's PS and PF. Byte 7,
                            // the data page, is not kept.
                            _bamBuffer[sourceAddress] = new IncomingBam
                            {
                                SourceAddress = sourceAddress,
                                PF = msg.DATA[6],
                                PS = msg.DATA[5],
                                ExpectedBytes = totalBytes,
                                ExpectedPackets = totalPackets,
                                Expiration = DateTime.Now.AddSeconds(2)
                            };
                        }
                        else if (pduType == PDU_TYPE_TP && msg.LEN >= 2) // DT Frame (Data Transfer)
                        {
                            // DT frames from a source with no open BAM are ignored.
                            if (_bamBuffer.TryGetValue(sourceAddress, out var bam))
                            {
                                // Standard BAM: exclusively 7 bytes from Byte 1 to Byte 7.
                                int takeLen = msg.LEN - 1;
                                bam.Data.AddRange(msg.DATA.Skip(1).Take(takeLen));

                                // The last packet carries padding, so the buffer can grow past the
                                // announced size. For example, 20 bytes in 3 packets collects 21
                                // bytes, and the Take keeps 20.
                                if (bam.Data.Count >= bam.ExpectedBytes)
                                {
                                    // Finita la ricezione della PGN !
                                    var finalPayload = bam.Data.Take(bam.ExpectedBytes).ToArray();
                                    _bamBuffer.Remove(sourceAddress);

                                    // A PGN with PF below 255 is raised as Standard, with PF as
                                    // type and PS as subtype. PF 255 is raised as Generic, with
                                    // type 255 and no subtype.
                                    if (bam.PF < 255)
                                    {
                                        var e = new SenderMessageReceivedEventArgs(sourceAddress, finalPayload, SenderMessageType.Standard, standardType: bam.PF, standardSubType: bam.PS);
                                        SpontaneousMessageReceived?.Invoke(this, e);
                                    }
                                    else
                                    {
                                        var e = new SenderMessageReceivedEventArgs(sourceAddress, finalPayload, SenderMessageType.Generic, standardType: 255);
                                        SpontaneousMessageReceived?.Invoke(this, e);
                                    }
                                }
                            }
                        }
                    }
                    else
                    {
                        // Pacchetto J1939 standard < 8 byte
                        var rawPayload = msg.DATA.Take(msg.LEN).ToArray();
                        // Single frames sent to global with PF 236 or 235 are handled above; PDU1
                        // types below 240 addressed to 255 are dropped here, and PDU2 frames with
                        // any group extension are raised.
                        if (pduType == PDU_TYPE_CUSTOM_2) // 0xFF Generic
                        {
                            // The payload is cut to LEN bytes and raised with no type or subtype.
                            var e = new SenderMessageReceivedEventArgs(sourceAddress, rawPayload, SenderMessageType.Generic);
                            SpontaneousMessageReceived?.Invoke(this, e);
                        }
                        else if (pduType >= 240) // 0xF0 - 0xFE Standard
                        {
                            // PF becomes the type and the group extension the subtype. For
                            // example, PF 0xFE with PS 0xCA gives 254 and 202.
                            var e = new SenderMessageReceivedEventArgs(
                                sourceAddress,
                                rawPayload,
                                SenderMessageType.Standard,
                                standardType: pduType,
                                standardSubType: pduSpecific);
                            SpontaneousMessageReceived?.Invoke(this, e);
                        }
                    }
                }
            }

            LogProgress(FormatMsg(MessageType.Info, null, null, "ReceiveLoop END", 0));

        }

        /// <summary>
        /// Sends the frame or multi-packet transfer, then waits for the reply; every path returns a
        /// result instead of throwing. Both phases share status. The send phase leaves its last
        /// write or read result there, and the reply wait runs only if that result is OK.
        /// </summary>
        private CanTaskResult DoWork(CanTaskData taskData)
        {
            // A reply that does not arrive in full within 10 seconds gives a timeout result.
            List<byte> responseData = null;
            ushort pcanChannel = (ushort)Channel;
            try
            {

                responseData = new List<byte>();
                // A reply that came after an earlier command timed out is not this command's.
                while (_responseQueue.TryTake(out _)) { }

                TPCANStatus status;

                // standard single-frame messages
                if (taskData.DataLength <= 8)
                {
                    TPCANMsg canMsg = GetCanMsg(taskData.Id29, taskData.Data);

                    LogProgress(FormatMsg(MessageType.TX, taskData.Id29, taskData.Data, null, canMsg.LEN));
                    status = PCANBasic.Write(pcanChannel, ref canMsg);
                }
                // multi-packet messages (RTS-CTS sequence)
                else
                {
                    byte ps = 0;
                    byte pf = PDU_TYPE_CUSTOM_1;
                    byte dataPage = 0;

                    ushort byteTotal = taskData.DataLength;
                    // Each packet carries seven data bytes, so 20 bytes need ceil(20 / 7) = 3
                    // packets. Past 1785 bytes the count exceeds 255, and the byte cast wraps it.
                    byte packetTotal = (byte)Math.Ceiling(byteTotal / 7d);
                    byte maxPackets = 255;
                    // Control frames always use priority 7 and PF 236, with PS as the ECU and SA
                    // as the master, whatever priority the command asked for.
                    uint rtsId = this.GetId29(PDU_TYPE_CM, 7, this.ECUAddress, this.MasterAddress);
                    // The RTS holds the control byte, the size low then high, the packet count, a
                    // maximum of 255 packets per CTS, and then PGN 0x00EF00 as PS, PF and data
                    // page. For 20 bytes the frame is 10 14 00 03 FF 00 EF 00.
                    byte[] payload = new byte[]
                    {
                        CM_CTRL_RTS,
                        GetLSB(byteTotal),
                        GetMSB(byteTotal),
                        packetTotal,
                        maxPackets,
                        ps,
                        pf,
                        dataPage
                    };
                    TPCANMsg canMsg = GetCanMsg(rtsId, payload);
                    status = PCANBasic.Write(pcanChannel, ref canMsg);
                    LogProgress(FormatMsg(MessageType.TX, canMsg.ID, canMsg.DATA, $"RTS - Tot. byte: {byteTotal} - Tot. packets: {packetTotal}", canMsg.LEN));

                    Thread.Sleep(5);

                    byte packetsToSend = 0;
                    byte packetIndex = 0;

                    // Waits up to 10 seconds for the ECU's CTS and final ACK. It sends as many
                    // data packets as each CTS asks for, in order from packetIndex.
                    DateTime ctsUntil = DateTime.Now.AddSeconds(10);
                    while (DateTime.Now < ctsUntil)
                    {
                        TPCANMsg inMsg;
                        status = ReadWrapper(pcanChannel, out inMsg);

                        if (status == TPCANStatus.PCAN_ERROR_QRCVEMPTY)
                        {
                            LogProgress(".");
                            Thread.Sleep(100);
                            continue;
                        }

                        if (status != TPCANStatus.PCAN_ERROR_OK)
                        {
                            continue;
                        }

                        // and wait for CTS from ECU
                        uint inSa = inMsg.ID & 0xFF;
                        uint inPdu = (inMsg.ID >> 16) & 0xFF;

                        // CTS
                        if (packetsToSend == 0 && inPdu == PDU_TYPE_CM && inSa == ECUAddress && inMsg.DATA[0] == CM_CTRL_CTS)
                        {
                            packetsToSend = inMsg.DATA[1]; //numero pacchetti da inviare
                        }
                        // An ACK counts only after every packet has been sent; before that it is
                        // ignored.
                        if (packetIndex >= packetTotal && inPdu == PDU_TYPE_CM && inSa == ECUAddress && inMsg.DATA[0] == CM_CTRL_ACK)
                        {
                            break;
                        }

                        // Fase di invio dati
                        while (packetsToSend > 0 && packetIndex < packetTotal)
                        {
                            // Data packets go out with PF 235 (TP.DT), the control frames with 236.
                            uint segmentId = this.GetId29(PDU_TYPE_TP, 7, this.ECUAddress, this.MasterAddress);
                            // The last packet holds only what is left. For 20 bytes, packet index
                            // 2 takes min(7, 20 - 14) = 6 bytes and is sent with LEN 7.
                            int remaining = Math.Min(7, taskData.Data.Length - (packetIndex * 7));
                            byte[] segment = new byte[remaining + 1];
                            // Sequence numbers start at 1, not 0.
                            segment[0] = (byte)(packetIndex + 1);
                            Array.Copy(taskData.Data, packetIndex * 7, segment, 1, remaining);
                            TPCANMsg segmentMsg = this.GetCanMsg(segmentId, segment);
                            status = PCANBasic.Write(pcanChannel, ref segmentMsg);
                            packetIndex++;
                            packetsToSend--;
                        }

                        // Sleep per ripulire ritardi di PCAN-USB tra frame consecutivi
                        Thread.Sleep(5);
                    }
                }


                // A break on ACK leaves status OK. Running out the 10 seconds right after an empty
                // read leaves QRCVEMPTY, which gives a send error with code -92.
                if (status != TPCANStatus.PCAN_ERROR_OK)
                {
                    LogProgress(FormatMsg(MessageType.Error, null, null, $"Errore invio messaggio: {status}"));
                    return new CanTaskResult { Success = false, Message = "Send error", MessageCode = -92 };
                }

                if (status == TPCANStatus.PCAN_ERROR_OK)
                {
                    // aspetta la risposta (fino a 10 sec)
                    LogProgress("\r\nIn attesa di risposta...");

                    bool handshakeStarted = false;
                    bool responseComplete = false;
                    byte packetsToReceive = 0;
                    int byteTotal = 0;
                    byte packetIndex = 0;
                    byte PgnPf = 0; byte PgnPs = 0; byte PgnDataPage = 0;
                    byte TpCmMaxPackets = 1;

                    // Waits up to 10 seconds for a single-frame reply or an RTS/CTS transfer from
                    // the ECU; frames from other sources are read and skipped. Each frame handled
                    // adds a 50 ms pause, so a 200-packet reply alone uses up the whole window.
                    DateTime responseUntil = DateTime.Now.AddSeconds(10);
                    while (DateTime.Now < responseUntil)
                    {
                        TPCANMsg responseMsg;
                        status = ReadWrapper(pcanChannel, out responseMsg);

                        if (status == TPCANStatus.PCAN_ERROR_QRCVEMPTY)
                        {
                            LogProgress(".");
                            Thread.Sleep(100);
                            continue;
                        }

                        if (status != TPCANStatus.PCAN_ERROR_OK)
                        {
                            continue;
                        }

                        // Check if the received message is for this handle
                        uint responseSa = responseMsg.ID & 0xFF;
                        uint responsePdu = (responseMsg.ID >> 16) & 0xFF;

                        // 1. Risposta ad innesco single-frame: INTERROMPI IMMEDIATAMENTE
                        if (!handshakeStarted && (responsePdu == PDU_TYPE_CUSTOM_1 || responsePdu == PDU_TYPE_CUSTOM_2) && responseSa == ECUAddress)
                        {
                            responseData.AddRange(responseMsg.DATA.Take(responseMsg.LEN));
                            LogProgress(FormatMsg(MessageType.RX, responseMsg.ID, responseMsg.DATA, null, responseMsg.LEN));
                            responseComplete = true;
                            break;
                        }

                        // 2. Handshake J1939 RTS-CTS inbounds
                        if (!handshakeStarted && responsePdu == PDU_TYPE_CM && responseSa == ECUAddress && responseMsg.DATA[0] == CM_CTRL_RTS)
                        {
                            handshakeStarted = true;
                            byteTotal = responseMsg.DATA[1] + (responseMsg.DATA[2] * 256);
                            packetsToReceive = responseMsg.DATA[3];
                            TpCmMaxPackets = responseMsg.DATA[4];
                            PgnPs = responseMsg.DATA[5];
                            PgnPf = responseMsg.DATA[6];
                            PgnDataPage = responseMsg.DATA[7];
                            packetIndex = 0;
                            LogProgress(FormatMsg(MessageType.RX, responseMsg.ID, responseMsg.DATA, $"Tot bytes: {byteTotal} - Tot packets: {packetsToReceive} - PGN: {PgnPs.ToString("X2") + PgnPf.ToString("X2") + PgnDataPage.ToString("X2")}", responseMsg.LEN));
                        }
                        else if (handshakeStarted && responsePdu == PDU_TYPE_TP && responseSa == ECUAddress && responseMsg.DATA[0] > 0)
                        {
                            var packetOrder = responseMsg.DATA[0];
                            // The sequence number is taken as the current position and the data is
                            // appended in arrival order, without checking for gaps or repeats. The
                            // padding of the last packet is left out, so the data stops at byteTotal.
                            responseData.AddRange(responseMsg.DATA.Skip(1).Take(Math.Min(responseMsg.LEN - 1, byteTotal - responseData.Count)));
                            // packetIndex follows the last sequence number seen, and it decides
                            // when the ACK below is sent.
                            packetIndex = packetOrder;
                            LogProgress(FormatMsg(MessageType.RX, responseMsg.ID, responseMsg.DATA, $"#{packetOrder}", responseMsg.LEN));
                        }

                        // Gestione della piramide handshake / risposta
                        if (handshakeStarted)
                        {
                            // A CTS goes out only while no data packet has arrived, asking for all
                            // packets from sequence 1. Any successful read in that state, even of
                            // an unrelated frame, sends the CTS again.
                            if (packetIndex < packetsToReceive && packetIndex == 0)
                            {
                                byte nextSequenceNumber = (byte)(packetIndex + 1);
                                uint newStatusID = this.GetId29(PDU_TYPE_CM, 7, this.ECUAddress, this.MasterAddress);
                                byte[] clearToSend = new byte[]
                                {
                                CM_CTRL_CTS,
                                packetsToReceive,
                                nextSequenceNumber,
                                TpCmMaxPackets,
                                255, //reserved to 0xFF
                                PgnPs,
                                PgnPf,
                                PgnDataPage
                                };
                                TPCANMsg newStatusMsg = this.GetCanMsg(newStatusID, clearToSend);
                                status = PCANBasic.Write(pcanChannel, ref newStatusMsg);
                                LogProgress(FormatMsg(MessageType.TX, newStatusMsg.ID, newStatusMsg.DATA, "CTS", newStatusMsg.LEN));
                            }
                            else if (packetIndex >= packetsToReceive)
                            {
                                uint newStatusID = this.GetId29(PDU_TYPE_CM, 7, this.ECUAddress, this.MasterAddress);
                                byte[] messageReceived = new byte[]
                                {
                                CM_CTRL_ACK,
                                GetLSB(byteTotal),
                                GetMSB(byteTotal),
                                packetsToReceive,
                                255,
                                PgnPs,
                                PgnPf,
                                PgnDataPage
                                };
                                TPCANMsg newStatusMsg = this.GetCanMsg(newStatusID, messageReceived);
                                status = PCANBasic.Write(pcanChannel, ref newStatusMsg);
                                LogProgress(FormatMsg(MessageType.TX, newStatusMsg.ID, newStatusMsg.DATA, "ACK", newStatusMsg.LEN));
                                responseComplete = true;
                                break; // fine della ricezione
                            }
                        }

                        // --- Sleep importante per non affogare l'hardware USB continuando a scrivere mentre i frame tornano ---
                        Thread.Sleep(50);
                    }

                    // Code -93 also covers an RTS transfer that did not finish in time; any
                    // partial data is discarded.
                    if (!responseComplete)
                    {
                        return new CanTaskResult { Success = false, Message = "Timeout", MessageCode = -93 };
                    }
                }

                Console.Write("\r\nFine Comando.\r\n" + new string('-', 80));

                // On success, Data carries the reply bytes and MessageCode stays 0.
                return new CanTaskResult { Success = true, Data = responseData.ToArray() };
            }
            catch (Exception ex)
            {

                Console.Write("\r\nFine Comando.\r\n" + new string('-', 80));

                // Any exception releases the channel as Disconnect does, so IsConnected turns false
                // and the caller connects again.
                Disconnect();

                LogProgress(FormatMsg(MessageType.Error, null, null, $"Eccezione invio messaggio: {ex.Message}"));
                return new CanTaskResult { Success = false, Message = "Generic exception", MessageCode = -99 };
            }
        }

        #region CAN helpers
        /// <summary>
        /// Builds the identifier as eight hex digits: the priority shifted left by 2, then PF, PS
        /// and SA. Priority 7 gives 0x1C in the top byte, which puts it in bits 26 to 28 with data
        /// page 0. A priority above 63 makes the string longer than eight digits, and the parse
        /// throws OverflowException.
        /// </summary>
        private uint GetId29(byte pduType, byte priority, byte ps, byte sa)
        {
            int prio = priority << 2;
            string hx = prio.ToString("X2") + pduType.ToString("X2") + ps.ToString("X2") + sa.ToString("X2");
            return this.StrToHex(hx);
        }

        /// <summary>
        /// Makes an extended frame with LEN capped at 8. Unused data bytes stay 0xFF, and payload
        /// bytes past the eighth are not sent.
        /// </summary>
        private TPCANMsg GetCanMsg(uint id29, byte[] payload)
        {
            TPCANMsg msg = new TPCANMsg
            {
                ID = id29,
                LEN = (byte)(payload.Length > 8 ? 8 : payload.Length),
                MSGTYPE = TPCANMessageType.PCAN_MESSAGE_EXTENDED,
                DATA = Enumerable.Repeat((byte)0xFF, 8).ToArray()
            };
            Array.Copy(payload, 0, msg.DATA, 0, msg.LEN);
            return msg;
        }

        private uint StrToHex(string sHex)
        {
            return uint.Parse(sHex, NumberStyles.HexNumber);
        }

        /// <summary>
        /// GetLSB and GetMSB split a 16-bit size into low and high bytes; for example, 300 gives
        /// 0x2C and 0x01.
        /// </summary>
        private byte GetLSB(int value)
        {
            return (byte)(value & 0xFF);
        }

        private byte GetMSB(int value)
        {
            return (byte)((value >> 8) & 0xFF);
        }

        /// <summary>
        /// Used only for logging. Arrays shorter than 8 bytes are copied and filled with 0xFF up to
        /// 8 bytes; longer arrays are returned unchanged.
        /// </summary>
        private byte[] PadRight(byte[] arr)
        {
            if (arr.Length < 8)
            {
                var returnedArray = new byte[8];
                Array.Copy(arr, returnedArray, arr.Length);
                for (int i = arr.Length; i < 8; i++)
                {
                    returnedArray[i] = 0xFF;
                }
                return returnedArray;
            }
            else
            {
                return arr;
            }
        }
        #endregion

        #region log
        private void LogProgress(string msg)
        {
        }

        private enum MessageType { TX, RX, Error, Info, None }
        /// <summary>
        /// Builds one log line from a prefix, the identifier as 8 hex digits, the data bytes padded
        /// to 8 in a 23-character column, the length and the message. Missing parts become spaces
        /// so the columns stay aligned.
        /// </summary>
        private string FormatMsg(MessageType type, uint? id, byte[] data, string message = null, byte? msgLength = null)
        {
            string prefix = "     ";
            switch (type)
            {
                case MessageType.TX: prefix = "\tTX =>"; break;
                case MessageType.RX: prefix = "\tRX <="; break;
                case MessageType.Error: prefix = "ERROR"; break;
                case MessageType.Info: prefix = "INFO "; break;
            }
            string idStr = id.HasValue ? id.Value.ToString("X8") : new string(' ', 8);
            string dataStr = data != null ? string.Join(" ", PadRight(data).Select(x => x.ToString("X2"))).PadRight(23, ' ') : new string(' ', 23);
            string lengthStr = msgLength.HasValue ? msgLength.Value.ToString() : " ";
            return $"\r\n{prefix} | {idStr} | {dataStr} | {lengthStr} |{message ?? ""}";
        }
        #endregion
    }
}
