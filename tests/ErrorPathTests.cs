using System.Net;
using System.Net.Sockets;
using ElsaBex.DLL2.DeviceProtocols.Vendors.Synorio.IQBoxUhfReader;
using ElsaBex.DLL2.Senders;
using ElsaBex.DLL2.Senders.CanJ1939;
using ElsaBex.Stubs;
using Peak.Can.Basic.BackwardCompatibility;
using Xunit;

namespace ElsaBex.Tests;

/// <summary>
/// The error paths the jobs rest on.
/// </summary>
public class ErrorPathTests
{
    [Fact]
    public void Connect_ToAPortWithNothingListening_Fails()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        // Stopping the probe frees a port the system just handed out, so a connect to it is
        // refused.
        probe.Stop();

        var manager = new SynorioUhfReaderManager(new SenderConfigTcp(255, "127.0.0.1", port));
        Assert.False(manager.Connect());
        Assert.False(manager.IsConnected);
    }

    [Fact]
    public void Connection_ClosedOrResetByTheReader_IsNoLongerConnected()
    {
        foreach (bool reset in new[] { false, true })
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var manager = new SynorioUhfReaderManager(new SenderConfigTcp(255, "127.0.0.1", ((IPEndPoint)listener.LocalEndpoint).Port));
            Assert.True(manager.Connect());
            using (var reader = listener.AcceptTcpClient())
            {
                if (reset)
                    reader.Client.LingerState = new LingerOption(true, 0);
            }
            listener.Stop();
            // IsConnected is polled for up to two seconds, because the loss is seen only after the
            // peer has gone.
            Assert.True(SpinWait.SpinUntil(() => !manager.IsConnected, 2000));
        }
    }

    [Fact]
    public void FrameThatIsNotHex_IsDroppedAndTheReplyAfterItIsTaken()
    {
        // Right checksum, but "ZZ" is no hex body.
        byte[] notHex = { 0x01, 0x30, 0x30, 0x02, 0x5A, 0x5A, 0x03, 0x00, 0x0D };
        // By the front's XOR rule, 01^30^30^02^5A^5A^03 gives 0x00, which is not raised, so it
        // matches the byte before CR.
        var relay = new TcpListener(IPAddress.Loopback, 0);
        relay.Start();
        _ = Task.Run(async () =>
        {
            using var client = await relay.AcceptTcpClientAsync();
            using var reader = new TcpClient("127.0.0.1", StandIn.Front.Port);
            byte[] chunk = new byte[1024];
            int read = await client.GetStream().ReadAsync(chunk);
            await reader.GetStream().WriteAsync(chunk.AsMemory(0, read));
            read = await reader.GetStream().ReadAsync(chunk);
            // The relay passes the manager's first frame to the front, then writes the bad frame
            // ahead of the real reply in one write, so the manager has to skip it and still take
            // the reply.
            await client.GetStream().WriteAsync(notHex.Concat(chunk.Take(read)).ToArray());
        });

        var manager = new SynorioUhfReaderManager(new SenderConfigTcp(255, "127.0.0.1", ((IPEndPoint)relay.LocalEndpoint).Port));
        Assert.True(manager.Connect());
        Assert.True(manager.GetFirmwareVersion().Success);
        manager.Disconnect();
        relay.Stop();
    }

    [Fact]
    public void NoReplyOverCan_IsATimeout()
    {
        var manager = new SynorioUhfReaderManager(new SenderConfigCanJ1939(20, 235, SenderCanJ1939Channel.USBBUS3, SenderCanJ1939Baudrate.BAUD_250K));
        Assert.True(manager.Connect());
        // The adapter lets the bus go, so no reader answers.
        PCANBasic.Uninitialize((ushort)SenderCanJ1939Channel.USBBUS3);
        // With the channel removed, Write reaches no node and Read stays empty, so the reset gets
        // no reply and ends with -93.
        Assert.Equal(-93, manager.DeviceReset().MessageCode);
        manager.Disconnect();
    }

    [Fact]
    public void BadInput_Answers203WithoutADeviceRoundTrip()
    {
        // Never connected: a command that reached the sender would fail with its own code instead.
        var manager = new SynorioUhfReaderManager(new SenderConfigCanJ1939(20, 235, SenderCanJ1939Channel.USBBUS2, SenderCanJ1939Baudrate.BAUD_250K));
        byte[] epc = new byte[12];
        byte[] password = new byte[4];

        // Each call breaks one argument: a three-byte second argument, a length of 65, three data
        // bytes, an empty EPC, an empty image.
        Assert.Equal(-203, manager.ProgramTagEpc(epc, new byte[3], epc).MessageCode);
        Assert.Equal(-203, manager.ReadTagData(epc, password, TagMemoryBank.User, 0, 65).MessageCode);
        Assert.Equal(-203, manager.WriteTagData(epc, password, TagMemoryBank.User, 0, new List<byte[]> { new byte[3] }).MessageCode);
        Assert.Equal(-203, manager.KillTag(Array.Empty<byte>(), password).MessageCode);
        Assert.Equal(-203, manager.FirmwareUpdate(Array.Empty<byte>(), null).MessageCode);
        // DeviceReset has no argument to reject, so it reaches the sender and fails there with
        // -91, since nothing is connected.
        Assert.Equal(-91, manager.DeviceReset().MessageCode);
    }

    [Fact]
    public void WrongPassword_ComesBackAsTheDeviceStatus()
    {
        StandIn.OverTcp(manager =>
        {
            var tag = StandIn.TcpReader.Tags[1];
            var result = manager.ReadTagData(tag.Epc, new byte[] { 1, 2, 3, 4 }, TagMemoryBank.TID, 0, 2);
            Assert.False(result.Success);
            Assert.Equal(StandInReader.StatusWrongPassword, result.MessageCode);
        });
    }

    [Fact]
    public void AntennasSection_RejectsAReplyOfTheWrongLength()
    {
        StandIn.OverTcp(manager =>
        {
            // The generic section's 20 bytes are shorter than the 24 the antennas need.
            Assert.Equal(-205, manager.ReadROMParameters<ROMParameters_Antennas>(ROMSections.Generic).MessageCode);
        });
        Assert.Throws<ArgumentException>(() => new ROMParameters_Antennas().LoadFromBytes(new byte[30]));
    }

    [Fact]
    public void AntennasValidate_RejectsNumberOrPowerOutOfRange()
    {
        var section = new ROMParameters_Antennas();
        section.Antennas.Add(new AntennaParameters { Number = 0x20, TxPower = 3300, RxPower = 3300 });
        // Number 0x20 and power 3300 are the highest values accepted.
        Assert.True(section.Validate(out _));

        section.Antennas[0].Number = 0x21;
        Assert.False(section.Validate(out string error));
        Assert.Contains("out of range", error);

        section.Antennas[0] = new AntennaParameters { Number = 1, TxPower = 3301 };
        // TX and RX power are checked separately, and each fails at 3301.
        Assert.False(section.Validate(out _));
        section.Antennas[0] = new AntennaParameters { Number = 1, RxPower = 3301 };
        Assert.False(section.Validate(out _));
    }
}
