/*
 * Byte codes 0 to 3 that select the tag memory bank to read or write.
 */
namespace ElsaBex.DLL2.DeviceProtocols.Vendors.Synorio.IQBoxUhfReader;

public enum TagMemoryBank: byte
{
    Reserved = 0x00,
    EPC = 0x01,
    TID = 0x02,
    User = 0x03,
}
