// Stand-in for the drive hardware: the bootloader frame protocol (the 8-byte frame probe of
// DiscoveryUART.Search, and the v3 flashing frames of FlashProtocols.FlashProtocol3).
using System.Collections.Generic;
using System.Linq;
using ZennoRix.Devices;
using ZennoRix.Flashers;
using ZennoRix.Tools;

namespace PldDevice
{
    public partial class StandInDevice
    {
        partial void HandleBootloader()
        {
            while (AnswerFrameProbe() || AnswerFlashFrame())
            {
            }
        }

        /// <summary>
        /// The frame probe {1, 0, 0, X, 8, 0, 0, 0} (no CRC): X is an info request
        /// (DiscoveryUART.InfoRequestCommands, any device answers) or a device type (only that type
        /// answers). Reply, 12 bytes: serial low 24 bits and type in bytes 0..3 (little-endian), length
        /// 12 in byte 4, version in bytes 8..11 (little-endian). Returns false when Input does not start
        /// with a whole probe.
        /// </summary>
        private bool AnswerFrameProbe()
        {
            if (Input.Count < 8 || Input[0] != 1 || Input[1] != 0 || Input[2] != 0 || Input[4] != 8 || Input[5] != 0 || Input[6] != 0 || Input[7] != 0)
                return false;
            byte x = Input[3];
            Input.RemoveRange(0, 8);
            if (!DiscoveryUART.InfoRequestCommands.Contains(x) && x != (byte)Type)
                return true;
            byte[] reply = new byte[12];
            Convertor.UInt32ToArray((uint)Type << 24 | Serial & 0xFFFFFF, reply, 0);
            reply[4] = 12;
            Convertor.UInt32ToArray(Version, reply, 8);
            Send(reply);
            return true;
        }

        /// <summary>The image the flashing frames wrote, indexed by flash address (Write starts it anew).</summary>
        public List<byte> Image { get; } = new List<byte>();

        /// <summary>When set, every flashing frame is answered with FlashPhase.Fault and changes nothing.</summary>
        public bool Fault { get; set; }

        private readonly CRCTool crc11 = NewCrc(CRCTool.CRCCode.CRC11);

        private static CRCTool NewCrc(CRCTool.CRCCode code)
        {
            var crc = new CRCTool();
            crc.Init(code);
            return crc;
        }

        /// <summary>Writes frame[12..end) into Image at the flash address, filling a gap with 0xFF.</summary>
        private void WriteImage(int address, byte[] frame, int end)
        {
            while (Image.Count < address + end - 12)
                Image.Add(0xFF);
            for (int i = 12; i < end; i++)
                Image[address + i - 12] = frame[i];
        }

        /// <summary>
        /// A v3 flashing frame: serial low 24 bits and type in bytes 0..3, length (bytes before the CRC)
        /// in 4..5, BlockType in 6; Data frames carry the address in 8..10, the last flag in 11 and the
        /// bytes from 12; CRC11 low byte first after them. Frames with a bad CRC or for another device are
        /// dropped unanswered. Reply, 12 bytes: serial and type, length 12, the request's BlockType in 5,
        /// FlashPhase in 6, code 0, then the next offset (Data) or the version (Read). Returns false when
        /// Input does not yet hold the whole frame.
        /// </summary>
        private bool AnswerFlashFrame()
        {
            if (Input.Count < 6 || Input.Count < (Input[4] | Input[5] << 8) + 2)
                return false;
            int length = Input[4] | Input[5] << 8;
            byte[] frame = Input.GetRange(0, length + 2).ToArray();
            Input.RemoveRange(0, frame.Length);
            if (length < 8 || (ulong)(frame[length] | frame[length + 1] << 8) != crc11.crctablefast(frame, length))
                return true;
            if ((Convertor.ToUInt32(frame, 0) & 0xFFFFFF) != (Serial & 0xFFFFFF) || frame[3] != (byte)Type)
                return true;
            BlockType block = (BlockType)frame[6];
            uint value = 0;
            if (!Fault && block == BlockType.Write)
                Image.Clear();
            if (!Fault && block == BlockType.Data)
            {
                int address = frame[8] | frame[9] << 8 | frame[10] << 16;
                WriteImage(address, frame, length);
                value = (uint)(address + length - 12);
            }
            if (block == BlockType.Read)
                value = Version;
            byte[] reply = new byte[12];
            Convertor.UInt32ToArray((uint)Type << 24 | Serial & 0xFFFFFF, reply, 0);
            reply[4] = 12;
            reply[5] = (byte)block;
            reply[6] = (byte)(Fault ? FlashPhase.Fault : FlashPhase.Ok);
            Convertor.UInt32ToArray(value, reply, 8);
            Send(reply);
            return true;
        }
    }
}
