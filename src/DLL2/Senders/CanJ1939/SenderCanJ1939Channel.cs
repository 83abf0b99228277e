/*
 * Channel identifiers grouped by prefix: 0x2_ ISABUS, 0x31 DNGBUS, 0x4_ PCIBUS, 0x5_ USBBUS, 0x6_
 * PCCBUS, 0x80_ LANBUS. The low digit is the channel index, and NONE is zero.
 */
namespace ElsaBex.DLL2.Senders.CanJ1939;
public enum SenderCanJ1939Channel : ushort
{
    NONE = 0x00,

    ISABUS1 = 0x21,
    ISABUS2 = 0x22,
    ISABUS3 = 0x23,
    ISABUS4 = 0x24,
    ISABUS5 = 0x25,
    ISABUS6 = 0x26,
    ISABUS7 = 0x27,
    ISABUS8 = 0x28,

    DNGBUS1 = 0x31,

    PCIBUS1 = 0x41,
    PCIBUS2 = 0x42,
    PCIBUS3 = 0x43,
    PCIBUS4 = 0x44,
    PCIBUS5 = 0x45,
    PCIBUS6 = 0x46,
    PCIBUS7 = 0x47,
    PCIBUS8 = 0x48,

    USBBUS1 = 0x51,
    USBBUS2 = 0x52,
    USBBUS3 = 0x53,
    USBBUS4 = 0x54,
    USBBUS5 = 0x55,
    USBBUS6 = 0x56,
    USBBUS7 = 0x57,
    USBBUS8 = 0x58,

    PCCBUS1 = 0x61,
    PCCBUS2 = 0x62,

    LANBUS1 = 0x801,
    LANBUS2 = 0x802,
    LANBUS3 = 0x803,
    LANBUS4 = 0x804,
}
