/*
 * Transport choice for a connection; RS232 is 0 here, while SenderType starts with Tcp.
 */
namespace ElsaBex
{
    public enum ConnectionType
    {
        RS232,
        TCP,
        CANJ1939
    }
}
