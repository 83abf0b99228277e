// Stand-in for PEAK's PCAN-Basic (Peak.Can.Basic.BackwardCompatibility), which drives a CAN
// adapter: only the members that SenderCanJ1939 and CanTaskData call. Each initialized channel is
// a bus on which StandInReader answers as a J1939 node at whatever address the master writes to.
using ElsaBex.Stubs;

namespace Peak.Can.Basic.BackwardCompatibility;

public enum TPCANStatus
{
    PCAN_ERROR_OK,
    PCAN_ERROR_QRCVEMPTY,
}

public enum TPCANMessageType : byte
{
    PCAN_MESSAGE_EXTENDED,
}

public struct TPCANMsg
{
    public uint ID;
    public TPCANMessageType MSGTYPE;
    public byte LEN;
    public byte[] DATA;
}

public struct TPCANTimestamp
{
}

public static class PCANBasic
{
    private static readonly Dictionary<ushort, J1939Node> Channels = new();

    /// <summary>
    /// The reader on every bus.
    /// </summary>
    public static StandInReader Reader { get; } = new StandInReader();

    public static TPCANStatus Initialize(ushort channel, Enum baudRate)
    {
        lock (Channels)
            Channels[channel] = new J1939Node();
        return TPCANStatus.PCAN_ERROR_OK;
    }

    public static TPCANStatus Uninitialize(ushort channel)
    {
        lock (Channels)
            Channels.Remove(channel);
        return TPCANStatus.PCAN_ERROR_OK;
    }

    public static TPCANStatus Read(ushort channel, out TPCANMsg msg, out TPCANTimestamp timestamp)
    {
        timestamp = new TPCANTimestamp();
        msg = default;
        J1939Node node;
        lock (Channels)
            Channels.TryGetValue(channel, out node);
        return node != null && node.ToMaster.TryDequeue(out msg) ? TPCANStatus.PCAN_ERROR_OK : TPCANStatus.PCAN_ERROR_QRCVEMPTY;
    }

    /// <summary>
    /// A frame on a channel that is not initialized reaches nobody.
    /// </summary>
    public static TPCANStatus Write(ushort channel, ref TPCANMsg msg)
    {
        J1939Node node;
        lock (Channels)
            Channels.TryGetValue(channel, out node);
        node?.Receive(msg);
        return TPCANStatus.PCAN_ERROR_OK;
    }

    /// <summary>
    /// The reader's side of J1939: single frames with PF 239, and the RTS (16) / CTS (17) / data /
    /// end-of-message ACK (19) transport with PF 236 for longer bodies in both directions, and the
    /// data frames with PF 235, eight bytes each, the last one padded with 0xFF.
    /// </summary>
    private class J1939Node
    {
        private const byte Rts = 16, Cts = 17, Ack = 19;
        private const byte PfSingle = 239, PfControl = 236, PfData = 235;

        public readonly System.Collections.Concurrent.ConcurrentQueue<TPCANMsg> ToMaster = new();

        private List<byte> _incoming;
        private int _incomingBytes;
        private int _incomingPackets;
        private int _receivedPackets;
        private byte[] _outgoing;

        public void Receive(TPCANMsg msg)
        {
            lock (this)
            {
                byte pf = (byte)(msg.ID >> 16);
                byte address = (byte)(msg.ID >> 8);
                byte master = (byte)msg.ID;
                byte[] data = msg.DATA.Take(msg.LEN).ToArray();

                if (_incoming != null && pf == PfData)
                {
                    _incoming.AddRange(data.Skip(1));
                    if (++_receivedPackets < _incomingPackets)
                        return;
                    byte[] body = _incoming.Take(_incomingBytes).ToArray();
                    _incoming = null;
                    Send(PfControl, master, address, Ack, (byte)body.Length, (byte)(body.Length >> 8), (byte)_incomingPackets, 0xFF, 0x00, PfSingle, 0x00);
                    Answer(body, address, master);
                }
                else if (pf == PfSingle)
                {
                    Answer(data, address, master);
                }
                else if (pf == PfControl && data[0] == Rts)
                {
                    _incoming = new List<byte>();
                    _incomingBytes = data[1] | (data[2] << 8);
                    _incomingPackets = data[3];
                    _receivedPackets = 0;
                    Send(PfControl, master, address, Cts, data[3], 1, 0xFF, 0xFF, 0x00, PfSingle, 0x00);
                }
                else if (pf == PfControl && data[0] == Cts && _outgoing != null)
                {
                    // Sends the packets asked for, from the given sequence number; the last one
                    // carries only the bytes left.
                    for (int seq = data[2]; seq < data[2] + data[1]; seq++)
                    {
                        var part = _outgoing.Skip((seq - 1) * 7).Take(7);
                        Send(PfData, master, address, part.Prepend((byte)seq).Concat(Enumerable.Repeat((byte)0xFF, 7 - part.Count())).ToArray());
                    }
                }
                else if (pf == PfControl && data[0] == Ack)
                {
                    _outgoing = null;
                }
            }
        }

        private void Answer(byte[] body, byte address, byte master)
        {
            byte[] reply = Reader.Process(body);
            if (reply.Length <= 8)
            {
                Send(PfSingle, master, address, reply);
                return;
            }

            _outgoing = reply;
            byte packets = (byte)((reply.Length + 6) / 7);
            Send(PfControl, master, address, Rts, (byte)reply.Length, (byte)(reply.Length >> 8), packets, packets, 0x00, PfSingle, 0x00);
        }

        private void Send(byte pf, byte destination, byte source, params byte[] data)
        {
            var msg = new TPCANMsg
            {
                ID = (uint)(7 << 26 | pf << 16 | destination << 8 | source),
                MSGTYPE = TPCANMessageType.PCAN_MESSAGE_EXTENDED,
                LEN = (byte)data.Length,
                DATA = data.Concat(Enumerable.Repeat((byte)0xFF, 8 - data.Length)).ToArray(),
            };
            ToMaster.Enqueue(msg);
        }
    }
}
