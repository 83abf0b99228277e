/*
 * DoWork's internal outcome, which is copied field by field into ExecuteCommandResult.
 */
namespace ElsaBex.DLL2.Senders
{
	internal class CanTaskResult
	{
		public bool Success { get; set; }
		public int MessageCode { get; set; }
		public string Message { get; set; }
		public byte[] Data { get; set; }
	}
}
