/*
 * Implements the device link with no behaviour: every frame builder and the reply parser return
 * null, whatever the input.
 */
using ZennoRix.Devices;

namespace ProtocolStubs
{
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

		public byte[] BuildPayloadFrame(DevDescr o, byte[] data, uint offset, int length, bool last)
		{
			return null;
		}

		/// <summary>
		/// Callers get no result object for any reply.
		/// </summary>
		public object ParseResponse(DevDescr o, BlockType requested, byte[] reply)
		{
			return null;
		}
	}
}
