/*
 * Declares the reader operations layered on the connection members inherited from IDeviceManager
 * and IReaderManager: reset, activation, antenna tuning, firmware read and update, per-section ROM
 * parameters, inventory and buffered reads, and EPC-addressed tag reads, writes and kills.
 * Outcomes come back as ManagerResultBase or, when data is returned, as ManagerResult of that
 * data. Unsolicited traffic is exposed through two events alongside the SpontaneousListenerEnabled
 * switch.
 */
using ElsaBex.DLL2.Senders;
namespace ElsaBex.DLL2.DeviceProtocols.Vendors.Synorio.IQBoxUhfReader;

/// <summary>
/// Interfaz para gestionar comandos de lector UHF usando protocolo propietario Synorio.
/// </summary>

public interface IUhfReaderManager: IReaderManager, IDeviceManager
{

    //Manager Lifecycle
    bool SpontaneousListenerEnabled { get; set; }
    event EventHandler<SenderMessageReceivedEventArgs> SpontaneousMessage;
    event EventHandler<TagReceivedEventArgs> TagReceived;

    //Device management functions
    ManagerResultBase DeviceReset();
    ManagerResultBase SetDeviceActivationState(bool isActive);
    ManagerResult<ReflectedPowerData> ReadReflectedPower(byte antennaNumber);
    ManagerResultBase PerformAntennasAutotuning();
    ManagerResult<FirmwareVersionData> GetFirmwareVersion();
    ManagerResultBase FirmwareUpdate(        byte[] binaryByteCode, Action<int>? progressCallback);


    //ROM status management
    ManagerResultBase WriteROMParameters<T>(ROMSections section, T data) where T : IROMParameters, new();
    /// <summary>
    /// The new() constraint lets an implementation create an empty T and fill it through
    /// IROMParameters.LoadFromBytes with the bytes of the chosen section.
    /// </summary>
    ManagerResult<T> ReadROMParameters<T>(ROMSections section) where T : IROMParameters, new();
    ManagerResultBase ResetROMParametersToDefault(ROMSections section);

    ManagerResult<InventoryData> GetInventory(bool includeAntenna, bool includeRSSI);
    ManagerResult<InventoryData> ReadBufferData(byte maxRecords, bool deleteAfterReading);
    ManagerResult<long> ReadBufferDataCount();
    ManagerResultBase ResetBuffer();
    ManagerResultBase ProgramTagEpc(byte[] currentEpc, byte[] password, byte[] newEpcValue);
    ManagerResult<TagData> ReadTagData(byte[] currentEpc, byte[] password, TagMemoryBank memoryBank, UInt32 startAddress, byte wordCount);
    ManagerResultBase WriteTagData(byte[] currentEpc, byte[] password, TagMemoryBank memoryBank, UInt32 startAddress, List<byte[]> listBlocksToWrite);
    ManagerResultBase KillTag(byte[] currentEpc, byte[] killPassword);

}
