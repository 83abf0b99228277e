/*
 * A byte-sized choice of which RSSI value to keep: the latest or the maximum.
 */
namespace ElsaBex.DLL2.DeviceProtocols.Vendors.Synorio.IQBoxUhfReader;

public enum RssiUsageMode: byte
{
    UseLastRead = 0x00,
    UseMaximumSeen = 0x01,
}
