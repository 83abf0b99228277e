/*
 * Identifies ROM parameter areas by number; value 1 is not defined.
 */
namespace ElsaBex.DLL2.DeviceProtocols.Vendors.Synorio.IQBoxUhfReader;

public enum ROMSections
{
    Generic = 0,
    Antennas = 2,
    ChannelsFrequencies = 3,
    Reader = 4,
    Tags = 5,
}
