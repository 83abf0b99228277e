// Stand-in for FUHDLL's FUHDLL.Protocol.UDP.Library, outside code that can't be had here: only
// BytesToHex, which the Tag page uses to put a tag's EPC into the tag id.
namespace FUHDLL.Protocol.UDP;

public static class Library
{
    /// <summary>
    /// The bytes as upper-case hex with no separators.
    /// </summary>
    public static string BytesToHex(byte[] bytes)
    {
        return Convert.ToHexString(bytes);
    }
}
