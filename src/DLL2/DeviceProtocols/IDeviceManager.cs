namespace ElsaBex.DLL2.DeviceProtocols;

/// <summary>
/// Gestión de la conexión y funcionalidades básicas del dispositivo
/// </summary>
public interface IDeviceManager
{

    // Gestión de la conexión

    bool Connect();

    /// <summary>
    /// Counterpart of Connect; IsConnected reports the current state.
    /// </summary>
    bool Disconnect();

    bool IsConnected { get; }

    //IQBox Reader functionality

    ManagerResult<string> GetProductCode();

}
