/*
 * Carries the raw byte payload a sender transmits for one command.
 */
namespace ElsaBex.DLL2.Senders;
public interface ISenderCommandData
{
    byte[] Data { get; }
}
