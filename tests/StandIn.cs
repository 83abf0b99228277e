using ElsaBex.DLL2.DeviceProtocols.Vendors.Synorio.IQBoxUhfReader;
using ElsaBex.DLL2.Senders;
using ElsaBex.DLL2.Senders.CanJ1939;
using ElsaBex.Stubs;
using Peak.Can.Basic.BackwardCompatibility;

// The tests share one stand-in reader and its port 80, so they run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace ElsaBex.Tests;

/// <summary>
/// The stand-in reader started once in-process, and managers built as uc0_Intro builds them.
/// </summary>
public static class StandIn
{
    public static readonly ReaderTcpFront Front = Start();

    private static ReaderTcpFront Start()
    {
        var front = new ReaderTcpFront(new StandInReader(), 0);
        front.Start();
        return front;
    }

    public static StandInReader TcpReader => Front.Reader;
    public static StandInReader CanReader => PCANBasic.Reader;

    public static void OverTcp(Action<SynorioUhfReaderManager> job)
    {
        Run(new SynorioUhfReaderManager(new SenderConfigTcp(255, "127.0.0.1", Front.Port)), job);
    }

    public static void OverCan(Action<SynorioUhfReaderManager> job)
    {
        Run(new SynorioUhfReaderManager(new SenderConfigCanJ1939(20, 235, SenderCanJ1939Channel.USBBUS1, SenderCanJ1939Baudrate.BAUD_250K)), job);
    }

    private static void Run(SynorioUhfReaderManager manager, Action<SynorioUhfReaderManager> job)
    {
        Xunit.Assert.True(manager.Connect());
        try
        {
            job(manager);
        }
        finally
        {
            manager.Disconnect();
        }
    }
}
