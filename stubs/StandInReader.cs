// Stand-in for the UHF RFID reader box, a device that is not on this machine. It takes a command
// body [length low, length high, code, payload...] and returns the reply body [length low, length
// high, code, status, payload...], keeping the reader's state: the ROM sections, RF activation,
// reflected power, firmware, the tags in its field and the read buffer. ReaderTcpFront and the
// PCAN-Basic stand-in's bus both hand their commands to it.
namespace ElsaBex.Stubs;

public class StandInReader
{
    public const byte StatusDone = 0x00;
    public const byte StatusBadCommand = 0x01;
    public const byte StatusTagNotFound = 0x02;
    public const byte StatusWrongPassword = 0x03;
    public const byte StatusOutOfRange = 0x04;
    public const byte StatusRfOff = 0x05;

    /// <summary>
    /// Factory contents of each ROM section, in the layouts of the ROMParameters classes.
    /// </summary>
    private static readonly Dictionary<byte, byte[]> DefaultSections = new()
    {
        // Address 255, continuous on, spontaneous off, 192.168.10.100/255.255.255.0 port 3000,
        // 19200 baud, 8 data bits, 1 stop bit, no parity.
        [0] = new byte[] { 0xFF, 1, 0, 192, 168, 10, 100, 255, 255, 255, 0, 0x0B, 0xB8, 0, 0, 0x4B, 0x00, 8, 1, 0 },
        // Four antennas at 27.00 dBm TX and RX, only antenna 1 active.
        [2] = new byte[] { 1, 0x0A, 0x8C, 0x0A, 0x8C, 1, 2, 0x0A, 0x8C, 0x0A, 0x8C, 0, 3, 0x0A, 0x8C, 0x0A, 0x8C, 0, 4, 0x0A, 0x8C, 0x0A, 0x8C, 0 },
        // 865.700, 866.300, 866.900 and 867.500 MHz, 200 ms per frequency, 1000 ms per antenna.
        [3] = new byte[] { 4, 0, 0x0D, 0x35, 0xA4, 0, 0x0D, 0x37, 0xFC, 0, 0x0D, 0x3A, 0x54, 0, 0x0D, 0x3C, 0xAC, 0x00, 0xC8, 0x03, 0xE8 },
        // Antenna port and tag memory not used as identifier, last RSSI.
        [4] = new byte[] { 0, 0, 0 },
        // Session 1, target A, ETSI Miller M=2, dynamic Q.
        [5] = new byte[] { 1, 0, 3, 15 },
    };

    private readonly object _lock = new object();
    private readonly Dictionary<byte, byte[]> _sections = new();
    private readonly List<StandInTag> _tags = new();
    private readonly List<byte[]> _buffer = new();
    private readonly SortedDictionary<int, byte[]> _firmwareChunks = new();
    private readonly ushort[] _reflectedPower = { 92, 118, 135, 101 };

    public bool RfActive { get; private set; } = true;
    public string FirmwareVersion { get; } = "IQB-U-R 1.4.2";
    public byte[] FirmwareImage { get; private set; } = Array.Empty<byte>();
    public IReadOnlyList<StandInTag> Tags => _tags;

    public StandInReader()
    {
        foreach (var section in DefaultSections)
            _sections[section.Key] = section.Value.ToArray();

        for (byte i = 1; i <= 3; i++)
        {
            _tags.Add(new StandInTag
            {
                Epc = new byte[] { 0xE2, 0x00, 0x34, 0x12, 0x01, 0x3C, 0x00, 0x00, 0x00, 0x00, 0x00, i },
                Reserved = new byte[] { 0x00, 0x00, 0x00, i, 0x12, 0x34, 0x56, i },
                Tid = new byte[] { 0xE2, 0x80, 0x11, 0x05, 0x20, 0x00, 0x00, i },
                User = new byte[16],
                Antenna = i,
                Rssi = (byte)(60 + i),
            });
        }
    }

    /// <summary>
    /// Takes an image uploaded in one piece, as the HTTP update does.
    /// </summary>
    public void InstallFirmware(byte[] image)
    {
        lock (_lock)
            FirmwareImage = image;
    }

    public byte[] Process(byte[] command)
    {
        lock (_lock)
        {
            if (command == null || command.Length < 3 || (command[0] | (command[1] << 8)) != command.Length - 2)
                return Reply(command != null && command.Length > 2 ? command[2] : (byte)0, StatusBadCommand);

            byte code = command[2];
            byte[] payload = command.Skip(3).ToArray();
            try
            {
                return Execute(code, payload);
            }
            catch (IndexOutOfRangeException)
            {
                // A payload shorter than its command needs.
                return Reply(code, StatusBadCommand);
            }
        }
    }

    private byte[] Execute(byte code, byte[] p)
    {
        switch (code)
        {
            case 0x30: // device reset: RAM state goes, ROM stays
                RfActive = true;
                _buffer.Clear();
                _firmwareChunks.Clear();
                return Reply(code, StatusDone);

            case 0x34:
                return Reply(code, StatusDone, System.Text.Encoding.ASCII.GetBytes(FirmwareVersion));

            case 0x33:
                return FirmwareChunk(code, p);

            case 0x3D:
                if (!_sections.ContainsKey(p[0]) || !FitsSection(p[0], p.Length - 1))
                    return Reply(code, StatusBadCommand);
                _sections[p[0]] = p.Skip(1).ToArray();
                return Reply(code, StatusDone);

            case 0x3E:
                return _sections.TryGetValue(p[0], out byte[] stored)
                    ? Reply(code, StatusDone, stored)
                    : Reply(code, StatusBadCommand);

            case 0x31:
                if (!DefaultSections.TryGetValue(p[0], out byte[] defaults))
                    return Reply(code, StatusBadCommand);
                _sections[p[0]] = defaults.ToArray();
                return Reply(code, StatusDone);

            case 0x39:
                if (p.Length != 1 || p[0] > 1)
                    return Reply(code, StatusBadCommand);
                RfActive = p[0] == 1;
                return Reply(code, StatusDone);

            case 0xD4: // autotuning matches every antenna to 25.0 dB return loss
                if (!RfActive)
                    return Reply(code, StatusRfOff);
                Array.Fill(_reflectedPower, (ushort)250);
                return Reply(code, StatusDone);

            case 0xFE:
                if (!RfActive)
                    return Reply(code, StatusRfOff);
                if (p[0] < 1 || p[0] > _reflectedPower.Length)
                    return Reply(code, StatusOutOfRange);
                ushort power = _reflectedPower[p[0] - 1];
                return Reply(code, StatusDone, new byte[] { (byte)(power >> 8), (byte)(power & 0xFF) });

            case 0x18:
                return Inventory(code, p[0] == 1, p[1] == 1);

            case 0x06:
                var records = _buffer.Take(p[0]).ToList();
                if (p[1] == 1)
                    _buffer.RemoveRange(0, records.Count);
                return Reply(code, StatusDone, records.SelectMany(r => r).ToArray());

            case 0x07:
                byte[] count = new byte[4];
                System.Buffers.Binary.BinaryPrimitives.WriteUInt32LittleEndian(count, (uint)_buffer.Count);
                return Reply(code, StatusDone, count);

            case 0x08:
                _buffer.Clear();
                return Reply(code, StatusDone);

            case 0x1E:
            case 0x19:
            case 0x1A:
            case 0x1C:
                return TagAccess(code, p);
        }

        return Reply(code, StatusBadCommand);
    }

    private bool FitsSection(byte section, int length)
    {
        if (section == 3)
            return length >= 5 && (length - 5) % 4 == 0;
        return length == DefaultSections[section].Length;
    }

    private byte[] FirmwareChunk(byte code, byte[] p)
    {
        int index = (p[0] << 8) | p[1];
        if (index != 0xFFFF)
        {
            _firmwareChunks[index] = p.Skip(2).ToArray();
            return Reply(code, StatusDone);
        }

        // Index 0xFFFF ends the upload: the chunks in index order become the image.
        if (_firmwareChunks.Count == 0)
            return Reply(code, StatusBadCommand);
        FirmwareImage = _firmwareChunks.Values.SelectMany(c => c).ToArray();
        _firmwareChunks.Clear();
        return Reply(code, StatusDone);
    }

    private byte[] Inventory(byte code, bool includeAntenna, bool includeRssi)
    {
        if (!RfActive)
            return Reply(code, StatusRfOff);

        var payload = new List<byte>();
        foreach (var tag in _tags.Where(t => !t.Killed))
        {
            payload.Add((byte)(tag.Epc.Length / 2));
            payload.AddRange(tag.Epc);
            if (includeAntenna)
                payload.Add(tag.Antenna);
            if (includeRssi)
                payload.Add(tag.Rssi);

            // The buffer keeps every read with both antenna and RSSI.
            _buffer.Add(new[] { (byte)(tag.Epc.Length / 2) }.Concat(tag.Epc).Append(tag.Antenna).Append(tag.Rssi).ToArray());
        }
        return Reply(code, StatusDone, payload.ToArray());
    }

    /// <summary>
    /// Program EPC, read and write tag data and kill all start with the selection: EPC length in
    /// words (2 bytes, high first), the EPC, then a 4-byte access password (kill password for kill).
    /// </summary>
    private byte[] TagAccess(byte code, byte[] p)
    {
        int epcLength = ((p[0] << 8) | p[1]) * 2;
        byte[] epc = p.Skip(2).Take(epcLength).ToArray();
        byte[] password = p.Skip(2 + epcLength).Take(4).ToArray();
        int offset = 2 + epcLength + 4;
        if (password.Length != 4)
            return Reply(code, StatusBadCommand);

        var tag = _tags.FirstOrDefault(t => !t.Killed && t.Epc.SequenceEqual(epc));
        if (tag == null)
            return Reply(code, StatusTagNotFound);

        byte[] expected = code == 0x1C ? tag.Reserved.Take(4).ToArray() : tag.Reserved.Skip(4).ToArray();
        if (!password.SequenceEqual(expected))
            return Reply(code, StatusWrongPassword);

        if (code == 0x1C)
        {
            tag.Killed = true;
            return Reply(code, StatusDone);
        }

        if (code == 0x1E)
        {
            tag.Epc = p.Skip(offset).ToArray();
            return Reply(code, StatusDone);
        }

        byte[] bank = tag.Bank(p[offset]);
        long start = ((long)p[offset + 1] << 24 | (long)p[offset + 2] << 16 | (long)p[offset + 3] << 8 | p[offset + 4]) * 2;
        int length = p[offset + 5] * 2;
        if (bank == null || start + length > bank.Length)
            return Reply(code, StatusOutOfRange);

        if (code == 0x19)
            return Reply(code, StatusDone, bank.Skip((int)start).Take(length).ToArray());

        byte[] data = p.Skip(offset + 6).ToArray();
        if (data.Length != length)
            return Reply(code, StatusBadCommand);
        Array.Copy(data, 0, bank, start, length);
        return Reply(code, StatusDone);
    }

    private static byte[] Reply(byte code, byte status, byte[] payload = null)
    {
        payload ??= Array.Empty<byte>();
        int length = payload.Length + 2;
        return new byte[] { (byte)(length & 0xFF), (byte)(length >> 8), code, status }.Concat(payload).ToArray();
    }
}

/// <summary>
/// A tag in the stand-in reader's field. The EPC bank is the EPC itself; the reserved bank holds the
/// kill password and then the access password.
/// </summary>
public class StandInTag
{
    public byte[] Epc { get; set; }
    public byte[] Reserved { get; set; }
    public byte[] Tid { get; set; }
    public byte[] User { get; set; }
    public byte Antenna { get; set; }
    public byte Rssi { get; set; }
    public bool Killed { get; set; }

    public byte[] Bank(byte memoryBank)
    {
        return memoryBank switch
        {
            0 => Reserved,
            1 => Epc,
            2 => Tid,
            3 => User,
            _ => null
        };
    }
}
