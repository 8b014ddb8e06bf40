/*
 * State of one read on the binary port: a receive buffer, a carry as long as the 4-byte frame
 * preamble, the frame length, a header flag, the parse stage, and a memory stream that gathers
 * frame bytes.
 */
namespace PldConfigurator.Core.ComPort.Parsing
{
	internal class ReadState
	{
		public enum ParseStage { WaitingForSync, ReadingFrame }
		public byte[] Buffer;
		public object SyncCarry;
		public int FrameLength;
		public bool HeaderReceived;
		public ReadState.ParseStage Stage;
		public object FrameStream;
		public object Port;
		[global::System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		public ReadState()
		{
			// Bootstrap.Initialize has no behaviour, so only the allocations below take effect.
			InitializeRuntime();
			// Buffer is fixed at 116 bytes and SyncCarry at 4 bytes.
			Buffer = new byte[116];
			SyncCarry = new byte[4];
			FrameStream = new System.IO.MemoryStream();
		}
		[global::System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		internal static void InitializeRuntime()
		{
			PldConfigurator.Core.Runtime.Bootstrap.Initialize();
		}
	}
}
