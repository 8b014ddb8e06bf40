// Stand-in for the drive hardware, bootloader mode behind the protocol 2 links: the frames of
// FlashProtocols.FlashProtocol (USB through the LibUsbDotNet stand-in, UDP through Udp.cs). Protocol 3
// frames and the frame probe are left to Bootloader.cs. Both protocols write into Image.
using System.Text;
using ZennoRix.Devices;
using ZennoRix.Tools;

namespace PldDevice
{
    public partial class StandInDevice
    {
        private readonly CRCTool crc2 = NewCrc((CRCTool.CRCCode)4);

        /// <summary>Runs before the mode's handler; handled: the input was for this file.</summary>
        partial void HandleLink(ref bool handled);

        partial void HandleLink(ref bool handled)
        {
            if (Mode == DeviceMode.Bootloader && Version >> 24 == 2)
                handled = AnswerProtocol2();
        }

        /// <summary>
        /// Protocol 2: a command is the 4-byte word of its BlockType (Init, Erase, Status); a payload is the
        /// word Data, the offset, the CRC of the bytes (CRCTool code 4, top bit: last block), then the bytes,
        /// complete once that CRC matches. Replies are 16 bytes: type, status Ok, offset, next offset; Status
        /// gets the version as text. Anything else (the frame probe) is left to the frame handler.
        /// </summary>
        private bool AnswerProtocol2()
        {
            bool taken = false;
            while (Input.Count >= 4 && Input[1] == 0 && Input[2] == 0 && Input[3] == 0)
            {
                var type = (BlockType)Input[0];
                byte[] reply = new byte[16];
                Convertor.UInt32ToArray(Input[0], reply, 0);
                if (type == BlockType.Data)
                {
                    byte[] frame = Input.ToArray();
                    if (frame.Length < 12 || ((uint)crc2.crctablefast(frame, 12, frame.Length - 12) & 0x7FFFFFFF) != (Convertor.ToUInt32(frame, 8) & 0x7FFFFFFF))
                        return true;
                    int offset = (int)Convertor.ToUInt32(frame, 4);
                    WriteImage(offset, frame, frame.Length);
                    Convertor.UInt32ToArray((uint)offset, reply, 8);
                    Convertor.UInt32ToArray((uint)(offset + frame.Length - 12), reply, 12);
                    Input.Clear();
                }
                else
                {
                    Input.RemoveRange(0, 4);
                    if (type == BlockType.Erase)
                        Image.Clear();
                    if (type == BlockType.Status)
                        reply = Encoding.ASCII.GetBytes(new FlashVer(Version).VerStr);
                }
                Send(reply);
                taken = true;
            }
            return taken;
        }
    }
}
