/*
 * Immutable event data. SenderCanJ1939 passes the source address as DeviceId, and PF and PS as
 * StandardType and StandardSubType; single generic frames leave both null.
 */
using System;

namespace ElsaBex.DLL2.Senders
{
	public class SenderMessageReceivedEventArgs : EventArgs
	{
		public byte[] RawData { get; }
		public SenderMessageType MessageType { get; }
		public int? StandardType { get; }
		public int? StandardSubType { get; }
		public int DeviceId { get; }

		public SenderMessageReceivedEventArgs(int deviceId, byte[] rawData, SenderMessageType messageType, int? standardType = null, int? standardSubType = null)
		{
			DeviceId = deviceId;
			RawData = rawData;
			MessageType = messageType;
			StandardType = standardType;
			StandardSubType = standardSubType;
		}
	}
}
