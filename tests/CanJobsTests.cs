using System.Net;
using ElsaBex.DLL2.DeviceProtocols.Vendors.Synorio.IQBoxUhfReader;
using Xunit;

namespace ElsaBex.Tests;

/// <summary>
/// The jobs over CAN J1939, where bodies longer than 8 bytes go through the RTS/CTS transport.
/// </summary>
public class CanJobsTests
{
    [Fact]
    public void Connect_ReadsFirmwareVersionLongerThanOneFrame()
    {
        StandIn.OverCan(manager =>
        {
            // The version reply is 4 header bytes plus 13 ASCII characters, 17 bytes, so the node
            // announces (17 + 6) / 7 = 3 data packets.
            var result = manager.GetFirmwareVersion();
            Assert.True(result.Success);
            Assert.Equal("IQB-U-R 1.4.2", result.Data.Version);
        });
    }

    [Fact]
    public void GenericSection_WriteLongerThanOneFrameAndReadBack()
    {
        StandIn.OverCan(manager =>
        {
            var written = new ROMParameters_Generic
            {
                DeviceAddress = 235, ContinuousMode = true, Tcp_IpAddress = IPAddress.Parse("10.0.0.9"), Tcp_SubnetMask = IPAddress.Parse("255.255.255.0"),
                Tcp_Port = 3001, Serial_BaudRate = 57600, Serial_DataBits = 8, Serial_StopBits = 1, Serial_Parity = ParityType.Odd,
            };
            Assert.True(manager.WriteROMParameters(ROMSections.Generic, written).Success);

            var read = manager.ReadROMParameters<ROMParameters_Generic>(ROMSections.Generic);
            Assert.True(read.Success);
            // Comparing the bytes checks that the 20-byte section came through both directions of
            // the transport.
            Assert.Equal(written.ToBytes(), read.Data.ToBytes());
        });
    }

    [Fact]
    public void FirmwareUpdate_ByChunks()
    {
        StandIn.OverCan(manager =>
        {
            byte[] image = Enumerable.Range(0, 600).Select(i => (byte)(i * 7)).ToArray();
            var progress = new List<int>();
            Assert.True(manager.FirmwareUpdate(image, progress.Add).Success);
            Assert.Equal(new[] { 33, 66, 100 }, progress);
            Assert.Equal(image, StandIn.CanReader.FirmwareImage);
        });
    }
}
