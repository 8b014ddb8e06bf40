// Stand-in for the drive hardware, bootloader mode behind the other links: the FTDI bootloader's text
// side (the "\r" handshake of FtdiDevice.CheckConnection and the lines of DeviceFlasher.FlasherService,
// with the tokens that class writes) and the protocol 2 frames of FlashProtocols.FlashProtocol (USB
// through the LibUsbDotNet stand-in, UDP through Udp.cs). Protocol 3 frames and the frame probe are
// left to Bootloader.cs. Both protocols write into Image.
using System;
using System.Text;
using ZennoRix.Devices;
using ZennoRix.Tools;

namespace PldDevice
{
    public partial class StandInDevice
    {
        // FlasherService's tokens: line end, commands and replies.
        private const string Eol = "HMZrSGfKkVfV", BootCommand = "boot 8U3ZQRLD05KXY3GH25C49EIDSK",
            BootReply = "hExX5wj271CdOT0HoNQl05UZIPwn", Confirm = "0Iy2492fRU8DeZmsum8sUS50FDepsxav",
            Ack = "9tUxeYZyIdN7DJey9WufSaC27HjOMJpv", WriteCommand = "Bw8IaFyk1is0GCF6OoAC08drKMKQ8M5A7",
            CountSeparator = "SFg3DdLYVe6ICu6C8JJUvAQ84cShK1Z", BlockWritten = "0Iy2rohPkLCj6J9kcGw",
            BlockResend = "Fw4Im12VqQ9Dqy4BxojG5t", EndOfImage = "9JvQ8nxvtD5bNsR4x";
        private static readonly string[] FtdiCommands = { "\r", BootCommand, Confirm, WriteCommand, EndOfImage };

        // The block announced by the write command and what has come of it.
        private int blockAddress, blockCount, linesSinceSum;
        private readonly System.Collections.Generic.List<byte> block = new System.Collections.Generic.List<byte>();
        private uint blockSum;
        private bool blockSumsOk;

        private CRCTool crc2;

        /// <summary>Runs before the mode's handler; handled: the input was for this file.</summary>
        partial void HandleLink(ref bool handled);

        partial void HandleLink(ref bool handled)
        {
            if (Mode != DeviceMode.Bootloader)
                return;
            handled = Version >> 24 == 2 ? AnswerProtocol2() : AnswerText();
        }

        /// <summary>Answers whole text commands at the start of Input; true when Input is text (taken, or a
        /// command still arriving), false when it is for the frame handler.</summary>
        private bool AnswerText()
        {
            bool taken = false;
            while (Input.Count > 0)
            {
                string text = Encoding.ASCII.GetString(Input.ToArray());
                if (blockCount > 0 || text.StartsWith(WriteCommand, StringComparison.Ordinal))
                {
                    int end = text.IndexOf(Eol, StringComparison.Ordinal);
                    if (end < 0)
                        return true;
                    Input.RemoveRange(0, end + Eol.Length);
                    TextLine(text.Substring(0, end));
                }
                else if (text.StartsWith("\r", StringComparison.Ordinal))
                {
                    Input.RemoveAt(0);
                    Reply("Bootloader " + new FlashVer(Version).VerStr);
                }
                else if (text.StartsWith(BootCommand, StringComparison.Ordinal))
                {
                    Input.RemoveRange(0, BootCommand.Length);
                    // Two lines: the service reads the second one and drops it.
                    Reply(BootReply + "\n");
                }
                else if (text.StartsWith(Confirm, StringComparison.Ordinal))
                {
                    Input.RemoveRange(0, Confirm.Length);
                    Reply(Ack);
                }
                else if (text.StartsWith(EndOfImage, StringComparison.Ordinal))
                    Input.RemoveRange(0, EndOfImage.Length);
                else
                    return taken || Array.Exists(FtdiCommands, c => c.StartsWith(text, StringComparison.Ordinal));
                taken = true;
            }
            return true;
        }

        /// <summary>A write command, a data line (length character, then 4 characters per 3 bytes, 6 bits
        /// each, + 0x20, 0 sent as 0x60) or a checksum line (the decimal sum of the bytes since the last
        /// one, after every 20th data line and the block's last).</summary>
        private void TextLine(string line)
        {
            if (blockCount == 0)
            {
                int sep = line.IndexOf(CountSeparator, StringComparison.Ordinal);
                blockAddress = int.Parse(line.Substring(WriteCommand.Length, sep - WriteCommand.Length));
                blockCount = int.Parse(line.Substring(sep + CountSeparator.Length));
                StartBlock();
                Reply(Ack);
            }
            else if (linesSinceSum == 20 || block.Count == blockCount)
            {
                blockSumsOk &= uint.Parse(line) == blockSum;
                blockSum = 0;
                linesSinceSum = 0;
                if (block.Count < blockCount)
                    return;
                if (blockSumsOk)
                {
                    while (Image.Count < blockAddress + blockCount)
                        Image.Add(0xFF);
                    for (int i = 0; i < blockCount; i++)
                        Image[blockAddress + i] = block[i];
                    blockCount = 0;
                    Reply(BlockWritten);
                }
                else
                {
                    StartBlock();
                    Reply(BlockResend);
                }
            }
            else
            {
                int length = Sixbit(line[0]), group = 0;
                for (int i = 1; i < line.Length; i++)
                {
                    group = group << 6 | Sixbit(line[i]);
                    if (i % 4 != 0)
                        continue;
                    for (int shift = 16; shift >= 0 && length > 0; shift -= 8, length--)
                    {
                        block.Add((byte)(group >> shift));
                        blockSum += (byte)(group >> shift);
                    }
                    group = 0;
                }
                linesSinceSum++;
            }
        }

        private static int Sixbit(char c) => (c - 0x20) & 0x3F;

        private void StartBlock()
        {
            block.Clear();
            blockSum = 0;
            linesSinceSum = 0;
            blockSumsOk = true;
        }

        /// <summary>Replies end with "\n" only: FtdiDevice.TryReadLine stops at the first CR or LF.</summary>
        private void Reply(string line) => Send(Encoding.ASCII.GetBytes(line + "\n"));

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
                    if (crc2 == null)
                    {
                        crc2 = new CRCTool();
                        crc2.Init((CRCTool.CRCCode)4);
                    }
                    byte[] frame = Input.ToArray();
                    if (frame.Length < 12 || ((uint)crc2.crctablefast(frame, 12, frame.Length - 12) & 0x7FFFFFFF) != (Convertor.ToUInt32(frame, 8) & 0x7FFFFFFF))
                        return true;
                    int offset = (int)Convertor.ToUInt32(frame, 4);
                    while (Image.Count < frame.Length - 12 + offset)
                        Image.Add(0xFF);
                    for (int i = 12; i < frame.Length; i++)
                        Image[offset + i - 12] = frame[i];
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
