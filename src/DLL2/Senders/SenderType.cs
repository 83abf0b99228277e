/*
 * Transport kinds; Tcp is 0 here but 1 in ConnectionType.
 */
namespace ElsaBex.DLL2.Senders
{
    public enum SenderType
    {
        Tcp,
        Rs232,
        CanJ1939
    }

}
