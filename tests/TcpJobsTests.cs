using System.Net;
using ElsaBex.DLL2.DeviceProtocols.Vendors.Synorio.IQBoxUhfReader;
using ElsaBex.Stubs;
using Xunit;

namespace ElsaBex.Tests;

/// <summary>
/// One test a job, through SynorioUhfReaderManager over TCP against the stand-in reader.
/// </summary>
public class TcpJobsTests
{
    /// <summary>
    /// Passed as the access password by the tests for ProgramTagEpc, WriteTagData and ReadTagData;
    /// KillTag passes its own four bytes.
    /// </summary>
    private static readonly byte[] AccessPassword = { 0x12, 0x34, 0x56, 0x01 };

    [Fact]
    public void Connect_ReadsFirmwareVersion()
    {
        StandIn.OverTcp(manager =>
        {
            // Run has already asserted Connect returned true; this checks the manager also reports
            // the connected state.
            Assert.True(manager.IsConnected);
            var result = manager.GetFirmwareVersion();
            Assert.True(result.Success);
            Assert.Equal("IQB-U-R 1.4.2", result.Data.Version);
        });
    }

    [Fact]
    public void Commands_FromTwoThreads_EachGetTheirOwnReply()
    {
        StandIn.OverTcp(manager =>
        {
            // Both tasks share one manager and connection. All stops at the first failed call, so
            // each task yields true only if all ten of its calls succeeded.
            var versions = Task.Run(() => Enumerable.Range(0, 10).All(_ => manager.GetFirmwareVersion().Success));
            var powers = Task.Run(() => Enumerable.Range(0, 10).All(_ => manager.ReadReflectedPower(1).Success));
            // Result blocks until the task ends and rethrows any exception from it, wrapped in an
            // AggregateException.
            Assert.True(versions.Result);
            Assert.True(powers.Result);
        });
    }

    [Fact]
    public void GenericSection_WriteReadBackReset()
    {
        StandIn.OverTcp(manager =>
        {
            var written = new ROMParameters_Generic
            {
                DeviceAddress = 7, ContinuousMode = false, SpontaneousMode = true,
                Tcp_IpAddress = IPAddress.Parse("10.1.2.3"), Tcp_SubnetMask = IPAddress.Parse("255.255.0.0"),
                Tcp_Port = 4001, Serial_BaudRate = 115200, Serial_DataBits = 7, Serial_StopBits = 2, Serial_Parity = ParityType.Even,
            };
            Assert.True(manager.WriteROMParameters(ROMSections.Generic, written).Success);

            var read = manager.ReadROMParameters<ROMParameters_Generic>(ROMSections.Generic).Data;
            // All ten fields go in one tuple, so a failure shows the whole read-back at once.
            Assert.Equal((7, false, true, "10.1.2.3", "255.255.0.0", 4001, 115200, 7, 2, ParityType.Even),
                (read.DeviceAddress, read.ContinuousMode, read.SpontaneousMode, read.Tcp_IpAddress.ToString(), read.Tcp_SubnetMask.ToString(),
                 read.Tcp_Port, read.Serial_BaudRate, read.Serial_DataBits, read.Serial_StopBits, read.Serial_Parity));

            Assert.True(manager.ResetROMParametersToDefault(ROMSections.Generic).Success);
            var reset = manager.ReadROMParameters<ROMParameters_Generic>(ROMSections.Generic).Data;
            // After the reset only address, TCP port and baud rate are checked: 255, 3000 and
            // 19200.
            Assert.Equal((255, 3000, 19200), (reset.DeviceAddress, reset.Tcp_Port, reset.Serial_BaudRate));
        });
    }

    [Fact]
    public void AntennasSection_WriteReadBackReset()
    {
        StandIn.OverTcp(manager =>
        {
            var written = new ROMParameters_Antennas();
            // Builds antennas 1 to 4 with TxPower 3001 to 3004 and RxPower 2001 to 2004; only the
            // even numbers, 2 and 4, are active.
            for (byte n = 1; n <= 4; n++)
                written.Antennas.Add(new AntennaParameters { Number = n, TxPower = (ushort)(3000 + n), RxPower = (ushort)(2000 + n), IsActive = n % 2 == 0 });
            Assert.True(manager.WriteROMParameters(ROMSections.Antennas, written).Success);

            var read = manager.ReadROMParameters<ROMParameters_Antennas>(ROMSections.Antennas).Data;
            Assert.Equal(written.Antennas.Select(a => (a.Number, a.TxPower, a.RxPower, a.IsActive)),
                read.Antennas.Select(a => (a.Number, a.TxPower, a.RxPower, a.IsActive)));

            Assert.True(manager.ResetROMParametersToDefault(ROMSections.Antennas).Success);
            var reset = manager.ReadROMParameters<ROMParameters_Antennas>(ROMSections.Antennas).Data;
            // After the reset only antenna 1 reads as active, so at least four antennas come back.
            Assert.Equal(new[] { true, false, false, false }, reset.Antennas.Select(a => a.IsActive));

            // Fewer than four antennas still fill the whole section.
            written.Antennas.RemoveRange(2, 2);
            // Only the two kept antennas are compared on read-back; what the section holds for
            // antennas 3 and 4 is not asserted.
            Assert.True(manager.WriteROMParameters(ROMSections.Antennas, written).Success);
            read = manager.ReadROMParameters<ROMParameters_Antennas>(ROMSections.Antennas).Data;
            Assert.Equal(written.Antennas.Select(a => (a.Number, a.TxPower, a.RxPower, a.IsActive)),
                read.Antennas.Take(2).Select(a => (a.Number, a.TxPower, a.RxPower, a.IsActive)));
        });
    }

    [Fact]
    public void FrequenciesSection_WriteReadBackReset()
    {
        StandIn.OverTcp(manager =>
        {
            var written = new ROMParameters_FrequenciesChannels
            {
                Frequencies = new List<uint> { 865100, 867900 }, DwellPerFrequencyMs = 400, DwellPerAntennaMs = 2500,
            };
            Assert.True(manager.WriteROMParameters(ROMSections.ChannelsFrequencies, written).Success);

            var read = manager.ReadROMParameters<ROMParameters_FrequenciesChannels>(ROMSections.ChannelsFrequencies).Data;
            Assert.Equal(new uint[] { 865100, 867900 }, read.Frequencies);
            Assert.Equal((400, 2500), (read.DwellPerFrequencyMs, read.DwellPerAntennaMs));

            Assert.True(manager.ResetROMParametersToDefault(ROMSections.ChannelsFrequencies).Success);
            var reset = manager.ReadROMParameters<ROMParameters_FrequenciesChannels>(ROMSections.ChannelsFrequencies).Data;
            Assert.Equal(new uint[] { 865700, 866300, 866900, 867500 }, reset.Frequencies);
        });
    }

    [Fact]
    public void TagAndReaderSections_WriteReadBackReset()
    {
        StandIn.OverTcp(manager =>
        {
            var tag = new ROMParameters_TAGSection { Session = SessionType.Session2, Target = TargetType.B, RfMode = RfMode.Sensitivity_MillerM8, QValue = 4 };
            var reader = new ROMParameters_Reader { UseAntennaPortAsIdentifier = true, RssiUsageMode = RssiUsageMode.UseMaximumSeen, UseTagMemoryAsIdentifier = true };
            Assert.True(manager.WriteROMParameters(ROMSections.Tags, tag).Success);
            Assert.True(manager.WriteROMParameters(ROMSections.Reader, reader).Success);

            var readTag = manager.ReadROMParameters<ROMParameters_TAGSection>(ROMSections.Tags).Data;
            var readReader = manager.ReadROMParameters<ROMParameters_Reader>(ROMSections.Reader).Data;
            Assert.Equal((SessionType.Session2, TargetType.B, RfMode.Sensitivity_MillerM8, (byte)4), (readTag.Session, readTag.Target, readTag.RfMode, readTag.QValue));
            Assert.Equal((true, RssiUsageMode.UseMaximumSeen, true), (readReader.UseAntennaPortAsIdentifier, readReader.RssiUsageMode, readReader.UseTagMemoryAsIdentifier));

            Assert.True(manager.ResetROMParametersToDefault(ROMSections.Tags).Success);
            Assert.True(manager.ResetROMParametersToDefault(ROMSections.Reader).Success);
            Assert.Equal(15, manager.ReadROMParameters<ROMParameters_TAGSection>(ROMSections.Tags).Data.QValue);
            Assert.False(manager.ReadROMParameters<ROMParameters_Reader>(ROMSections.Reader).Data.UseAntennaPortAsIdentifier);
        });
    }

    [Fact]
    public void DeviceReset_SwitchesRfBackOn()
    {
        StandIn.OverTcp(manager =>
        {
            Assert.True(manager.SetDeviceActivationState(false).Success);
            Assert.True(manager.DeviceReset().Success);
            Assert.True(manager.ReadReflectedPower(1).Success);
        });
    }

    [Fact]
    public void RfActivation_OffStopsMeasuringAndOnResumes()
    {
        StandIn.OverTcp(manager =>
        {
            Assert.True(manager.SetDeviceActivationState(false).Success);
            Assert.Equal(StandInReader.StatusRfOff, manager.ReadReflectedPower(1).MessageCode);

            // Turning RF back on also leaves the shared reader ready for later tests.
            Assert.True(manager.SetDeviceActivationState(true).Success);
            Assert.True(manager.ReadReflectedPower(1).Success);
        });
    }

    [Fact]
    public void ReflectedPower_IsReadInTenths()
    {
        StandIn.OverTcp(manager =>
        {
            var result = manager.ReadReflectedPower(4);
            Assert.True(result.Success);
            // Antenna 4 is expected to read 10.1 as a decimal.
            Assert.Equal(10.1m, result.Data.ReturnLoss);
        });
    }

    [Fact]
    public void Autotuning_TunesEveryAntenna()
    {
        StandIn.OverTcp(manager =>
        {
            Assert.True(manager.PerformAntennasAutotuning().Success);
            // After autotuning, antenna 3 reads 25.0.
            Assert.Equal(25.0m, manager.ReadReflectedPower(3).Data.ReturnLoss);
        });
    }

    [Fact]
    public void Inventory_WithAndWithoutAntennaAndRssi()
    {
        StandIn.OverTcp(manager =>
        {
            var inField = StandIn.TcpReader.Tags.Where(t => !t.Killed).ToList();

            var plain = manager.GetInventory(false, false);
            Assert.True(plain.Success);
            Assert.Equal(inField.Select(t => Convert.ToHexString(t.Epc)), plain.Data.Tags.Select(t => Convert.ToHexString(t.Epc)));
            // The ?? yields null only when both the antenna number and the RSSI are null.
            Assert.All(plain.Data.Tags, t => Assert.Null(t.AntennaNumber ?? t.Rssi));

            var full = manager.GetInventory(true, true);
            // The casts to byte? make the expected tuples match the nullable AntennaNumber and
            // Rssi of the returned tags.
            Assert.Equal(inField.Select(t => ((byte?)t.Antenna, (byte?)t.Rssi)), full.Data.Tags.Select(t => (t.AntennaNumber, t.Rssi)));

            Assert.True(manager.SetDeviceActivationState(false).Success);
            // The code is kept and RF switched back on before asserting, so a failing assert
            // cannot leave RF off for the following tests.
            int rfOff = manager.GetInventory(true, true).MessageCode;
            Assert.True(manager.SetDeviceActivationState(true).Success);
            Assert.Equal(StandInReader.StatusRfOff, rfOff);
        });
    }

    [Fact]
    public void Buffer_DataCountAndReset()
    {
        StandIn.OverTcp(manager =>
        {
            // Emptying the buffer first means its count afterwards comes only from the inventory
            // on the next line.
            Assert.True(manager.ResetBuffer().Success);
            int inField = manager.GetInventory(false, false).Data.Tags.Count;
            Assert.Equal(inField, manager.ReadBufferDataCount().Data);

            // Asks for one record with RSSI. The count drops by one afterwards, so reading takes
            // the record out of the buffer.
            var records = manager.ReadBufferData(1, true);
            Assert.True(records.Success);
            // Assert.Single fails unless exactly one tag came back and returns it for the RSSI
            // check.
            Assert.NotNull(Assert.Single(records.Data.Tags).Rssi);
            Assert.Equal(inField - 1, manager.ReadBufferDataCount().Data);

            Assert.True(manager.ResetBuffer().Success);
            Assert.Equal(0, manager.ReadBufferDataCount().Data);
        });
    }

    [Fact]
    public void ProgramTagEpc_ChangesTheInventoriedEpc()
    {
        StandIn.OverTcp(manager =>
        {
            var tag = StandIn.TcpReader.Tags[0];
            byte[] newEpc = Convert.FromHexString("300833B2DDD9014000000042");
            Assert.True(manager.ProgramTagEpc(tag.Epc, AccessPassword, newEpc).Success);
            // Contains, not equality, because the other tags are still in the field.
            Assert.Contains(manager.GetInventory(false, false).Data.Tags, t => t.Epc.SequenceEqual(newEpc));
        });
    }

    [Fact]
    public void WriteThenReadTagData()
    {
        StandIn.OverTcp(manager =>
        {
            var tag = StandIn.TcpReader.Tags[0];
            var blocks = new List<byte[]> { new byte[] { 0xCA, 0xFE }, new byte[] { 0xBE, 0xEF } };
            // Writes two 2-byte blocks into the User bank starting at address 2. The read below
            // asks for 2 blocks from the same address.
            Assert.True(manager.WriteTagData(tag.Epc, AccessPassword, TagMemoryBank.User, 2, blocks).Success);

            var read = manager.ReadTagData(tag.Epc, AccessPassword, TagMemoryBank.User, 2, 2);
            Assert.True(read.Success);
            // The lists are compared element by element, so each block must match byte for byte.
            Assert.Equal(blocks, read.Data.BlockData);
        });
    }

    [Fact]
    public void KillTag_RemovesItFromTheField()
    {
        StandIn.OverTcp(manager =>
        {
            var tag = StandIn.TcpReader.Tags[2];
            Assert.True(manager.KillTag(tag.Epc, new byte[] { 0x00, 0x00, 0x00, 0x03 }).Success);
            Assert.DoesNotContain(manager.GetInventory(false, false).Data.Tags, t => t.Epc.SequenceEqual(tag.Epc));
        });
    }

    [Fact]
    public void FirmwareUpdate_OverHttpReportsProgressTo100()
    {
        StandIn.OverTcp(manager =>
        {
            byte[] image = Enumerable.Range(0, 3000).Select(i => (byte)i).ToArray();
            var progress = new List<int>();
            // Called from a thread that waits, as a UI thread does, so nothing posted to it runs.
            var update = Task.Run(() =>
            {
                // If FirmwareUpdate posted a continuation to the captured context it would be
                // dropped and the update would never finish. The 10-second Wait turns such a hang
                // into a test failure.
                SynchronizationContext.SetSynchronizationContext(new WaitingThreadContext());
                return manager.FirmwareUpdate(image, progress.Add);
            });
            Assert.True(update.Wait(10000));
            Assert.True(update.Result.Success);
            // The last progress report must be 100; earlier values are not checked.
            Assert.Equal(100, progress.Last());
            Assert.Equal(image, StandIn.TcpReader.FirmwareImage);
        });
    }

    /// <summary>
    /// Post drops every callback, the way a UI thread blocked in a wait never runs work posted to
    /// it.
    /// </summary>
    private class WaitingThreadContext : SynchronizationContext
    {
        public override void Post(SendOrPostCallback d, object state)
        {
        }
    }
}
