/*
 * Raw command bytes for a sender; SenderCanJ1939 copies Data into its own command type.
 */
namespace ElsaBex.DLL2.Senders
{
	public class ExecuteCommandData : ISenderCommandData
	{
		public byte[] Data { get; set; }
	}
}
