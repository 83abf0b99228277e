/*
 * Holds the plain data types that reader results come back in, and the ROM parameter sections that
 * convert between property values and the byte layouts the device stores. Each IROMParameters
 * class keeps ToBytes and LoadFromBytes on one layout, with multi-byte numbers high byte first.
 * LoadFromBytes throws on a null or wrongly sized buffer. Validate is a separate step that returns
 * false with a message instead of throwing. Neither ToBytes nor LoadFromBytes calls it, so range
 * checks happen only when a caller asks for them.
 */
using ElsaBex.DLL2.L2_VendorProtocols;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;

namespace ElsaBex.DLL2.DeviceProtocols.Vendors.Synorio.IQBoxUhfReader
{
    /// <summary>
    /// Result of an inventory; the tag list starts as an empty list.
    /// </summary>
    public class InventoryData
    {
        public List<InventoryTagData> Tags { get; set; } = new List<InventoryTagData>();
    }

    /// <summary>
    /// Antenna number and RSSI are nullable, so a tag can be reported with its EPC alone.
    /// </summary>
    public class InventoryTagData
    {
        public byte[] Epc { get; set; }
        public byte? AntennaNumber { get; set; }
        public byte? Rssi { get; set; }
    }

    public class ReflectedPowerData
    {
        public decimal ReturnLoss { get; set; }
    }

    public class FirmwareVersionData
    {
        public string Version { get; set; }
    }

    /// <summary>
    /// Words read from a tag memory bank, one 2-byte block each, in address order.
    /// </summary>
    public class TagData
    {
        public List<byte[]> BlockData { get; set; } = new List<byte[]>();
    }

    /// <summary>
    /// A tag the reader reported on its own, without a request.
    /// </summary>
    public class TagReceivedEventArgs : EventArgs
    {
        public InventoryTagData Tag { get; }

        public TagReceivedEventArgs(InventoryTagData tag)
        {
            Tag = tag;
        }
    }

    /// <summary>
    /// ROM section 0, 20 bytes: device address, continuous flag, spontaneous flag, IP address (4),
    /// subnet mask (4), TCP port (2, high byte first), serial baud rate (4, high byte first), data
    /// bits, stop bits, parity.
    /// </summary>
    public class ROMParameters_Generic : IROMParameters
    {
        public byte DeviceAddress { get; set; }
        public bool ContinuousMode { get; set; }
        public bool SpontaneousMode { get; set; }
        public IPAddress Tcp_IpAddress { get; set; }
        public IPAddress Tcp_SubnetMask { get; set; }
        public int Tcp_Port { get; set; }
        public int Serial_BaudRate { get; set; }
        public int Serial_DataBits { get; set; }
        public int Serial_StopBits { get; set; }
        public ParityType Serial_Parity { get; set; }

        public byte[] ToBytes()
        {
            // Sized by GetExpectedLength (20); every slot is written below, so no byte keeps its
            // zero default.
            byte[] data = new byte[GetExpectedLength()];
            data[0] = DeviceAddress;
            data[1] = (byte)(ContinuousMode ? 0x01 : 0x00);
            data[2] = (byte)(SpontaneousMode ? 0x01 : 0x00);
            // A null address is written as IPAddress.Any. Only the first four address bytes are
            // copied; Validate is what rejects non-IPv4 addresses.
            Array.Copy((Tcp_IpAddress ?? IPAddress.Any).GetAddressBytes(), 0, data, 3, 4);
            Array.Copy((Tcp_SubnetMask ?? IPAddress.Any).GetAddressBytes(), 0, data, 7, 4);
            // Only the low 16 bits are written: port 502 (0x01F6) gives 0x01, 0xF6, and 70000
            // would be written as 4464.
            data[11] = (byte)(Tcp_Port >> 8);
            data[12] = (byte)(Tcp_Port & 0xFF);
            // Baud rate goes out as four bytes, high first: 115200 (0x0001C200) gives 0x00, 0x01,
            // 0xC2, 0x00.
            data[13] = (byte)(Serial_BaudRate >> 24);
            data[14] = (byte)(Serial_BaudRate >> 16);
            data[15] = (byte)(Serial_BaudRate >> 8);
            data[16] = (byte)(Serial_BaudRate & 0xFF);
            // Data bits, stop bits and parity keep only their low byte.
            data[17] = (byte)Serial_DataBits;
            data[18] = (byte)Serial_StopBits;
            data[19] = (byte)Serial_Parity;
            return data;
        }

        public void LoadFromBytes(byte[] data)
        {
            if (data == null)
                throw new ArgumentNullException(nameof(data));

            // Exactly 20 bytes are accepted; longer or shorter buffers throw before any property
            // changes.
            if (data.Length != GetExpectedLength())
                throw new ArgumentException("Invalid data length for Section 0. Must be 20 bytes.");

            DeviceAddress = data[0];
            // Only 0x01 reads as true; 0x00 and every other value read as false.
            ContinuousMode = data[1] == 0x01;
            SpontaneousMode = data[2] == 0x01;
            // Four bytes always build an IPv4 address, so after a load Validate's address check
            // passes.
            Tcp_IpAddress = new IPAddress(data.Skip(3).Take(4).ToArray());
            Tcp_SubnetMask = new IPAddress(data.Skip(7).Take(4).ToArray());
            // Reverses the encoding in ToBytes: 0x01, 0xF6 gives 502.
            Tcp_Port = (data[11] << 8) | data[12];
            Serial_BaudRate = (data[13] << 24) | (data[14] << 16) | (data[15] << 8) | data[16];
            Serial_DataBits = data[17];
            Serial_StopBits = data[18];
            // Cast without a range check, so a byte with no ParityType name is kept as a plain
            // number.
            Serial_Parity = (ParityType)data[19];
        }

        public int GetExpectedLength()
        {
            return 20;
        }

        /// <summary>
        /// Checks only that both addresses are IPv4 and that the port fits 16 bits. It returns at
        /// the first failing rule with that rule's message; when all rules pass, the message is
        /// empty.
        /// </summary>
        public bool Validate(out string validationError)
        {
            validationError = string.Empty;
            if (Tcp_IpAddress == null || Tcp_IpAddress.AddressFamily != AddressFamily.InterNetwork ||
                Tcp_SubnetMask == null || Tcp_SubnetMask.AddressFamily != AddressFamily.InterNetwork)
            {
                validationError = "IP address and subnet mask must be IPv4 addresses.";
                return false;
            }

            if (Tcp_Port < 0 || Tcp_Port > 65535)
            {
                validationError = $"TCP port {Tcp_Port} is out of range (0 - 65535).";
                return false;
            }

            return true;
        }
    }

    /// <summary>
    /// ROM section 3: the number of frequencies, each frequency in thousandths of a MHz (4 bytes,
    /// high byte first), then the dwell per frequency and the dwell per antenna in ms (2 bytes
    /// each, high byte first).
    /// </summary>
    public class ROMParameters_FrequenciesChannels : IROMParameters
    {
        /// <summary>
        /// Stored in list order, which is the order written to and read from the bytes.
        /// </summary>
        public List<uint> Frequencies { get; set; } = new List<uint>();
        public ushort DwellPerFrequencyMs { get; set; }
        public ushort DwellPerAntennaMs { get; set; }
        private const int BytesPerFrequency = 4;

        public byte[] ToBytes()
        {
            // The count byte is Count cast to byte, so 256 frequencies would be written as 0;
            // Validate rejects more than 255.
            List<byte> data = new List<byte> { (byte)Frequencies.Count };
            foreach (uint frequency in Frequencies)
            {
                // Each frequency goes out high byte first: 865700 gives 0x00, 0x0D, 0x35, 0xA4.
                data.Add((byte)(frequency >> 24));
                data.Add((byte)(frequency >> 16));
                data.Add((byte)(frequency >> 8));
                data.Add((byte)(frequency & 0xFF));
            }
            data.Add((byte)(DwellPerFrequencyMs >> 8));
            data.Add((byte)(DwellPerFrequencyMs & 0xFF));
            data.Add((byte)(DwellPerAntennaMs >> 8));
            data.Add((byte)(DwellPerAntennaMs & 0xFF));
            return data.ToArray();
        }

        public void LoadFromBytes(byte[] data)
        {
            if (data == null)
                throw new ArgumentNullException(nameof(data));

            // The first test short-circuits, so data[0] is read only when the buffer has at least
            // 5 bytes. The length must then match the count exactly: a count of 2 needs 5 + 8 = 13
            // bytes.
            if (data.Length < GetExpectedLength() || data.Length != GetExpectedLength() + data[0] * BytesPerFrequency)
                throw new ArgumentException("Invalid data length for Section 3. Must be 5 bytes plus 4 for each frequency.");

            // Cleared only after the length check, so a rejected buffer leaves the previous list
            // in place.
            Frequencies.Clear();
            int offset = 1;
            for (int i = 0; i < data[0]; i++, offset += BytesPerFrequency)
            {
                Frequencies.Add((uint)((data[offset] << 24) | (data[offset + 1] << 16) | (data[offset + 2] << 8) | data[offset + 3]));
            }
            // After the loop, offset is 1 + 4 * count, which points at the first of the two dwell
            // values.
            DwellPerFrequencyMs = (ushort)((data[offset] << 8) | data[offset + 1]);
            DwellPerAntennaMs = (ushort)((data[offset + 2] << 8) | data[offset + 3]);
        }

        /// <summary>
        /// The length with no frequency; each frequency adds 4 bytes.
        /// </summary>
        public int GetExpectedLength()
        {
            return 5;
        }

        public bool Validate(out string validationError)
        {
            validationError = string.Empty;
            if (Frequencies.Count > 255)
            {
                validationError = $"{Frequencies.Count} frequencies exceed the 255 the section can hold.";
                return false;
            }

            return true;
        }
    }

    /// <summary>
    /// ROM section 5, 4 bytes: session, target, RF mode, Q value (15 means dynamic Q).
    /// </summary>
    public class ROMParameters_TAGSection : IROMParameters
    {
        public SessionType Session { get; set; }
        public TargetType Target { get; set; }
        public RfMode RfMode { get; set; }
        public byte QValue { get; set; }

        public byte[] ToBytes()
        {
            // Each enum is written as its numeric value in one byte.
            return new byte[] { (byte)Session, (byte)Target, (byte)RfMode, QValue };
        }

        public void LoadFromBytes(byte[] data)
        {
            if (data == null)
                throw new ArgumentNullException(nameof(data));

            if (data.Length != GetExpectedLength())
                throw new ArgumentException("Invalid data length for Section 5. Must be 4 bytes.");

            // The casts do not check the values; Validate's Enum.IsDefined tests catch bytes that
            // have no enum name.
            Session = (SessionType)data[0];
            Target = (TargetType)data[1];
            RfMode = (RfMode)data[2];
            QValue = data[3];
        }

        public int GetExpectedLength()
        {
            return 4;
        }

        public bool Validate(out string validationError)
        {
            validationError = string.Empty;
            if (!Enum.IsDefined(Session) || !Enum.IsDefined(Target) || !Enum.IsDefined(RfMode))
            {
                validationError = "Session, target or RF mode is not a known value.";
                return false;
            }

            // Q is held in a byte, so only the upper bound needs checking; 15 itself is accepted.
            if (QValue > 15)
            {
                validationError = $"Q value {QValue} is out of range (0 - 15).";
                return false;
            }

            return true;
        }
    }

    /// <summary>
    /// ROM section 4, 3 bytes: antenna port as identifier flag, RSSI usage mode, tag memory as
    /// identifier flag.
    /// </summary>
    public class ROMParameters_Reader : IROMParameters
    {
        public bool UseAntennaPortAsIdentifier { get; set; }
        public RssiUsageMode RssiUsageMode { get; set; }
        public bool UseTagMemoryAsIdentifier { get; set; }

        public byte[] ToBytes()
        {
            return new byte[]
            {
                (byte)(UseAntennaPortAsIdentifier ? 0x01 : 0x00),
                (byte)RssiUsageMode,
                (byte)(UseTagMemoryAsIdentifier ? 0x01 : 0x00)
            };
        }

        public void LoadFromBytes(byte[] data)
        {
            if (data == null)
                throw new ArgumentNullException(nameof(data));

            if (data.Length != GetExpectedLength())
                throw new ArgumentException("Invalid data length for Section 4. Must be 3 bytes.");

            // Only 0x01 reads as true, as in the other sections.
            UseAntennaPortAsIdentifier = data[0] == 0x01;
            RssiUsageMode = (RssiUsageMode)data[1];
            UseTagMemoryAsIdentifier = data[2] == 0x01;
        }

        public int GetExpectedLength()
        {
            return 3;
        }

        public bool Validate(out string validationError)
        {
            validationError = string.Empty;
            // Only the RSSI mode can be undefined here, since ToBytes always writes the two flags
            // as 0 or 1.
            if (!Enum.IsDefined(RssiUsageMode))
            {
                validationError = $"RSSI usage mode {(byte)RssiUsageMode} is not a known value.";
                return false;
            }

            return true;
        }
    }
    /// <summary>
    /// ROM section of up to four antennas, 6 bytes each: number, TX power (high byte first), RX
    /// power (high byte first), active flag. The section is always 24 bytes; missing antennas are
    /// sent as zeros.
    /// </summary>
    public class ROMParameters_Antennas : IROMParameters
    {
        /// <summary>
        /// Written in list order: an antenna's place in the list, not its Number, decides its
        /// 6-byte slot.
        /// </summary>
        public List<AntennaParameters> Antennas { get; set; } = new List<AntennaParameters>();
        private const int MaxAntennas = 4;
        private const int BytesPerAntenna = 6;

        public byte[] ToBytes()
        {
            // Starts as 24 zero bytes, so slots without an antenna go out as zeros. Expects at
            // most four antennas, as Validate checks; a fifth would index past the end and throw.
            byte[] data = new byte[GetExpectedLength()];
            for (int i = 0; i < Antennas.Count; i++)
            {
                var a = Antennas[i];
                int offset = i * BytesPerAntenna;
                data[offset + 0] = a.Number;
                // Powers go out high byte first. Validate reads them as hundredths of a dBm, so
                // 3000 (30.00 dBm) gives 0x0B, 0xB8.
                data[offset + 1] = (byte)(a.TxPower >> 8);
                data[offset + 2] = (byte)(a.TxPower & 0xFF);
                data[offset + 3] = (byte)(a.RxPower >> 8);
                data[offset + 4] = (byte)(a.RxPower & 0xFF);
                data[offset + 5] = (byte)(a.IsActive ? 0x01 : 0x00);
            }
            return data;
        }

        public void LoadFromBytes(byte[] data)
        {
            if (data == null)
                throw new ArgumentNullException(nameof(data));

            // Only exactly 24 bytes pass, so the loop always runs four times and the list always
            // ends with four entries, zero-filled slots included.
            if (data.Length != MaxAntennas * BytesPerAntenna)
                throw new ArgumentException("Invalid data length for Section 2. Must be multiple of 6 bytes.");

            Antennas.Clear();
            int antennaCount = data.Length / BytesPerAntenna;
            for (int i = 0; i < antennaCount; i++)
            {
                int offset = i * BytesPerAntenna;
                var ant = new AntennaParameters
                {
                    Number = data[offset],
                    TxPower = (ushort)((data[offset + 1] << 8) | data[offset + 2]),
                    RxPower = (ushort)((data[offset + 3] << 8) | data[offset + 4]),
                    IsActive = data[offset + 5] == 0x01
                };
                Antennas.Add(ant);
            }
        }

        public int GetExpectedLength()
        {
            return 24;
        }

        public bool Validate(out string validationError)
        {
            validationError = string.Empty;
            if (Antennas.Count > MaxAntennas)
            {
                validationError = $"{Antennas.Count} antennas exceed the {MaxAntennas} the section can hold.";
                return false;
            }

            // Antennas are checked in list order, and the first failing value decides the message.
            foreach (var ant in Antennas)
            {
                // Antenna numbers run from 0x00 to 0x20 inclusive.
                if (ant.Number > 0x20)
                {
                    validationError = $"Antenna number {ant.Number} is out of range (0x00 - 0x20).";
                    return false;
                }

                // 3300 hundredths is the 33.00 dBm limit; values are divided by 100 only for the
                // message.
                if (ant.TxPower > 3300)
                {
                    validationError = $"TX Power {(ant.TxPower / 100.0):F2} dBm exceeds 33.00 dBm.";
                    return false;
                }

                if (ant.RxPower > 3300)
                {
                    validationError = $"RX Power {(ant.RxPower / 100.0):F2} dBm exceeds 33.00 dBm.";
                    return false;
                }
            }

            return true;
        }
    }

    /// <summary>
    /// One antenna's settings; TX and RX power are in hundredths of a dBm, as the antenna section's
    /// Validate treats them.
    /// </summary>
    public class AntennaParameters
    {
        public byte Number { get; set; }
        public ushort TxPower { get; set; }
        public ushort RxPower { get; set; }
        public bool IsActive { get; set; }
    }

}
