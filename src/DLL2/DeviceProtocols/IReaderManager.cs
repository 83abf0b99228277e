namespace ElsaBex.DLL2.DeviceProtocols;

/// <summary>
/// Common type of the reader managers; the members are in IDeviceManager and the vendor interfaces.
/// </summary>
public interface IReaderManager
{
}
