/*
 * The enum values are not bit rates, and members are not sorted by speed; for example, BAUD_47K
 * sits between 125K and 100K.
 */
namespace ElsaBex.DLL2.Senders.CanJ1939;

//https://www.peak-system.com/uploads/tx_peaksystem/pcan-basic_usermanual.pdf
public enum SenderCanJ1939Baudrate : ushort
{
    BAUD_1M  = 0x0014,
    BAUD_800K = 0x0016,
    BAUD_500K = 0x001C,
    BAUD_250K = 0x011C,
    BAUD_125K = 0x031C,
    BAUD_47K  = 0x1414,
    BAUD_100K = 0x432F,
    BAUD_50K  = 0x472F,
    BAUD_20K  = 0x532F,
    BAUD_10K  = 0x672F,
    BAUD_5K   = 0x7F7F,
    BAUD_83K = 0x852B,
    BAUD_33K = 0x8B2F,
    BAUD_95K = 0xC34E
}
