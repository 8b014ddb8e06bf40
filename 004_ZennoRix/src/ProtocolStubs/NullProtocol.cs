using ZennoRix.Devices;

namespace ProtocolStubs
{
	/// <summary>
	/// Every member returns null, so this link produces no commands, packets or parsed results.
	/// </summary>
	internal class NullProtocol : DeviceLink
	{
		public byte[] GetInitCommand(DevDescr o)
		{
			return null;
		}

		public byte[] BuildWriteFrame(DevDescr o)
		{
			return null;
		}

		public byte[] BuildStatusFrame(DevDescr o)
		{
			return null;
		}

		public byte[] BuildPayloadFrame(DevDescr o, byte[] u, uint v, int w, bool x)
		{
			return null;
		}

		public object ParseResponse(DevDescr o, BlockType u, byte[] v)
		{
			return null;
		}
	}
}
