using System;
using System.Text;
using FtdiDriver;

namespace DeviceFlasher
{
    partial class FlasherService
    {
        // One data line of the text protocol: the length character, then every 3 bytes as four 6-bit
        // characters in EncodeLength's alphabet (the last group padded with zeros), then the line end.
        private void SendEncodedLine(byte[] data, UInt32 offset, UInt32 length)
        {
            StringBuilder line = new StringBuilder();
            line.Append((char)EncodeLength(length));
            for (UInt32 index = 0; index < length; index += 3)
            {
                UInt32 group = 0;
                for (UInt32 i = 0; i < 3; i++)
                    group = (group << 8) | (index + i < length ? data[offset + index + i] : 0u);
                for (int shift = 18; shift >= 0; shift -= 6)
                    line.Append((char)EncodeLength(group >> shift));
            }
            ((FtdiDevice)(device)).WriteText(line.ToString() + "HMZrSGfKkVfV");
        }
    }
}
