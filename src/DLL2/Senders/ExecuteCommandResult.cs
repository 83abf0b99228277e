/*
 * SenderCanJ1939 fills this with Success and Data, or with a negative MessageCode and a Message.
 */
namespace ElsaBex.DLL2.Senders
{
	public class ExecuteCommandResult
	{
		public bool Success { get; set; }
		public int MessageCode { get; set; }
		public string Message { get; set; }
		public byte[] Data { get; set; }
	}
}
