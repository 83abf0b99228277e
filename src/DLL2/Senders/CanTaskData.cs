/*
 * Carries one outgoing identifier and payload into DoWork. DataLength is zero when Data is null.
 */
using System.Collections.Generic;
using Peak.Can.Basic.BackwardCompatibility;

namespace ElsaBex.DLL2.Senders
{
	internal class CanTaskData
	{
		public uint Id29 { get; set; }
		public byte[] Data { get; set; }

		internal List<TPCANMsg> FakeEcuData { get; set; }

		internal ushort DataLength
		{
			get
			{
				return (ushort)(Data != null ? Data.Length : 0);
			}
		}
	}
}
