using ElsaBex.DLL2.L2_VendorProtocols;
using System;
using System.Collections.Generic;

namespace ElsaBex.DLL2.DeviceProtocols.Vendors.Synorio.IQBoxUhfReader
{
    public class InventoryData
    {
        public List<InventoryTagData> Tags { get; set; } = new List<InventoryTagData>();
    }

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
    /// ROM section of up to four antennas, 6 bytes each: number, TX power (high byte first), RX
    /// power (high byte first), active flag.
    /// </summary>
    public class ROMParameters_Antennas : IROMParameters
    {
        public List<AntennaParameters> Antennas { get; set; } = new List<AntennaParameters>();
        private const int MaxAntennas = 4;
        private const int BytesPerAntenna = 6;

        public byte[] ToBytes()
        {
            byte[] data = new byte[Antennas.Count * BytesPerAntenna];
            for (int i = 0; i < Antennas.Count; i++)
            {
                var a = Antennas[i];
                int offset = i * BytesPerAntenna;
                data[offset + 0] = a.Number;
                // Power is in hundredths of a dBm, so 3000 means 30.00 dBm and is sent as 0x0B
                // 0xB8.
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

            // Only exactly 24 bytes are accepted, i.e. four antennas, despite the message text.
            if (data.Length != 4 * BytesPerAntenna)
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
            foreach (var ant in Antennas)
            {
                // Accepts antenna numbers 0x00 to 0x20 and powers up to 3300 (33.00 dBm); stops at
                // the first failure.
                if (ant.Number > 0x20)
                {
                    validationError = $"Antenna number {ant.Number} is out of range (0x00 - 0x20).";
                    return false;
                }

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

    public class AntennaParameters
    {
        public byte Number { get; set; }
        public ushort TxPower { get; set; }
        public ushort RxPower { get; set; }
        public bool IsActive { get; set; }
    }

}
