/*
 * A byte-sized target selector with two values: A is 0 and B is 1.
 */
namespace ElsaBex.DLL2.DeviceProtocols.Vendors.Synorio.IQBoxUhfReader;

public enum TargetType: byte
{
    A = 0x00,
    B = 0x01,
}
