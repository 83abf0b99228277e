/*
 * Adds an optional J1939 priority; when it is null, the sender's DefaultPriority applies.
 */
namespace ElsaBex.DLL2.Senders
{
	public class ExecuteCommandDataCanJ1939 : ExecuteCommandData
	{
		public byte? CustomPriority { get; set; }
	}
}
