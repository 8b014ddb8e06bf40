using ZennoRix.Tools;

namespace ZennoRix.Devices
{
	public partial class DiscoveryUART
	{
		/// <summary>
		/// Binary frame: [preamble 4][length 1][command 1][parameter 1][value 2, high first][CRC 2, high first];
		/// the length counts every byte after the preamble. The frame probe of Search sends, in byte 3,
		/// 12, the info request every device in bootloader mode answers.
		/// </summary>
		static DiscoveryUART()
		{
			FramePreamble = new byte[] { 0xAA, 0x55, 0xAA, 0x55 };
			InfoRequestCommands = new byte[] { 12 };
			CrcTool = new CRCTool();
			CrcTool.Init(CRCTool.CRCCode.CRC_CCITT);
			PreambleSize = FramePreamble.Length;
			LengthFieldSize = 1;
			CommandFieldSize = 1;
			ParameterFieldSize = 1;
			ValueFieldSize = 2;
			CrcFieldSize = 2;
			PreambleOffset = 0;
			LengthOffset = PreambleOffset + PreambleSize;
			CommandOffset = LengthOffset + LengthFieldSize;
			ParameterOffset = CommandOffset + CommandFieldSize;
			ValueOffset = ParameterOffset + ParameterFieldSize;
		}

		/// <summary>The eight-byte frame probe of Search, the command in byte 3; USB and UDP discovery send it too.</summary>
		internal static byte[] ProbeFrame(byte command)
		{
			return new byte[] { 1, 0, 0, command, 8, 0, 0, 0 };
		}
	}
}
