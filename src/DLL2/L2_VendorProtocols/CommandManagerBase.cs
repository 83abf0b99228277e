/*
 * Base for vendor command managers. It builds one sender from the configuration and forwards
 * connection state, connect, disconnect and the spontaneous listener switch to it. Spontaneous
 * messages from the sender are raised again through SpontaneousMessage, with the manager as the
 * sender. Subclasses supply packet building, response parsing and ExecuteCommand, and can override
 * how bytes and options are packed for the sender.
 */
using ElsaBex.DLL2.Senders;
using ElsaBex.DLL2.Senders.CanJ1939;
using ElsaBex.DLL2.Senders.RS232;
using ElsaBex.DLL2.Senders.TCP;
using System;

namespace ElsaBex.DLL2.L2_VendorProtocols
{
    public abstract class CommandManagerBase : ICommandManager
    {

        protected readonly ISender Sender;
        public event EventHandler<SenderMessageReceivedEventArgs> SpontaneousMessage;
        public abstract CommandResponse ExecuteCommand(byte commandCode, byte[] payloadData = null, CommandExecutionOptions options = null);

        protected abstract  byte[] BuildCommandPacket(byte commandCode, byte[] payloadData);
        protected abstract CommandResponse ParseResponse(byte[] responseData);

        protected CommandManagerBase(ISenderConfig senderConfig)
        {
            // A null sender from the factory throws, so a constructed manager always has one.
            Sender = SenderFactory.CreateSender(senderConfig) ?? throw new InvalidOperationException("Failed to create Sender.");

            // Subscribed once per manager, before any subclass constructor body runs.
            Sender.SpontaneousMessageReceived += OnSpontaneousMessageReceived;
        }

        public bool SpontaneousListenerEnabled
        {
            get => Sender.SpontaneousListenerEnabled;
            set => Sender.SpontaneousListenerEnabled = value;
        }

        /// <summary>
        /// Virtual so subclasses can add handling; subclasses can also call it directly to raise
        /// messages they detect themselves.
        /// </summary>
        protected virtual void OnSpontaneousMessageReceived(object sender, SenderMessageReceivedEventArgs e)
        {
            SpontaneousMessage?.Invoke(this,e);
        }



        public bool Connect() => Sender.Connect();
        public bool Disconnect() => Sender.Disconnect();
        public bool IsConnected => Sender.IsConnected;

        /// <summary>
        /// The default ignores options and passes the bytes unchanged.
        /// </summary>
        protected virtual ISenderCommandData BuildExecuteCommandData(byte[] commandData, CommandExecutionOptions options)
        {
            return new ExecuteCommandData
            {
                Data = commandData
            };
        }
    }

    public class CommandResponse
    {
        public bool Success { get; set; }
        public int MessageCode { get; set; }
        public string Message { get; set; }
        public byte[] RawData { get; set; }
    }

    /// <summary>
    /// Per-transport options; of these, only CanOptions carries a value.
    /// </summary>
    public class CommandExecutionOptions
    {
        public CanOptions CanOptions { get; set; }
        public TcpOptions TcpOptions { get; set; }
        public Rs232Options Rs232Options { get; set; }
    }
    public class CanOptions
    {
        public byte? CustomPriority { get; set; }
    }
    public class TcpOptions
    {
    }

    public class Rs232Options
    {
    }
}
