/*
 * Byte values 0 to 3, one for each of the four sessions.
 */
namespace ElsaBex.DLL2.DeviceProtocols.Vendors.Synorio.IQBoxUhfReader;

public enum SessionType: byte
{
    Session0 = 0x00,
    Session1 = 0x01,
    Session2 = 0x02,
    Session3 = 0x03,
}
