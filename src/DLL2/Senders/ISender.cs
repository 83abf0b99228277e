/*
 * A transport contract: connect, send one command and get its result, and receive unsolicited
 * messages through an event.
 */
namespace ElsaBex.DLL2.Senders;
public interface ISender
{
    ExecuteCommandResult ExecuteCommand(ISenderCommandData data);

    bool Connect();

    bool Disconnect();

    bool IsConnected { get; }

    bool SpontaneousListenerEnabled { get; set; }

    event EventHandler<SenderMessageReceivedEventArgs> SpontaneousMessageReceived;
}
