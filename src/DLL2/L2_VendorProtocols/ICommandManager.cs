namespace ElsaBex.DLL2.L2_VendorProtocols;

/// <summary>
/// Interfaz que expone los métodos del gestor de comandos de bajo nivel (Vendor Protocol)
/// </summary>
public interface ICommandManager
{

    // Gestión del propio manager del comando

    bool Connect();
    /// <summary>
    /// The same connection lifecycle as ISender, one layer up.
    /// </summary>
    bool Disconnect();
    bool IsConnected { get; }
    /// <summary>
    /// While enabled, unsolicited frames are reported rather than treated as responses.
    /// </summary>
    bool SpontaneousListenerEnabled { get; set; }


    // Métodos para la gestión de comandos específicos con el protocolo Vendor

    CommandResponse ExecuteCommand(byte commandCode, byte[] payloadData = null, CommandExecutionOptions options = null);


}
