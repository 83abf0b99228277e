namespace ElsaBex.DLL2.DeviceProtocols.Vendors.Synorio.IQBoxUhfReader;

/// <summary>
/// Tipo de paridad utilizada en protocolo RS485
/// </summary>
public enum ParityType: byte
{
    /// <summary>
    /// Stored as a byte so it can go straight into a parameter payload.
    /// </summary>
    None = 0,
    Odd = 1,
    Even = 2,
}
