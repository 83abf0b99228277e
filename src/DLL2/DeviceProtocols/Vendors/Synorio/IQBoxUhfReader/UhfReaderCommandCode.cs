namespace ElsaBex.DLL2.DeviceProtocols.Vendors.Synorio.IQBoxUhfReader;

/// <summary>
/// One-byte command codes passed to ExecuteCommand; they are not in numeric order, so check for
/// duplicates when adding one.
/// </summary>
public static class UhfReaderCommandCode
{
    public const byte DeviceReset = 0x30;
    public const byte ReadFirmwareVersion = 0x34;
    public const byte FirmwareUpdate = 0x33;
    public const byte WriteRomParameters = 0x3D; // Combines section number & parameters data
    public const byte ReadRomParameters = 0x3E; // Just request section number to read parameters for
    public const byte ResetRomParametersToDefault = 0x31; // Just request section number to reset parameters for
    /// <summary>
    /// Sending this to other reader versions is not supported.
    /// </summary>
    public const byte SetActivationStatus = 0x39; //Only for RELH reader versions
    public const byte AutoTuningAntennas = 0xD4;
    public const byte ReadReflectedPower = 0xFE;
    public const byte GetInventory = 0x18;
    public const byte ProgramTagEpc = 0x1E;
    public const byte ReadTagData = 0x19;
    public const byte WriteTagData = 0x1A;
    public const byte KillTag = 0x1C;
    public const byte ReadBufferData = 0x06;
    public const byte ReadBufferDataCount = 0x07;
    public const byte ResetBuffer = 0x08;
}
