/*
 * Two-level message severity, with Info as 0 and Error as 1.
 */
namespace ElsaBex
{
    public enum MessageType
    {
        Info,
        Error,
    }
}
