// Stand-in for the drive hardware: the discovery requests (binary ping/info/version/enter-bootloader
// frames of DiscoveryUART.SearchBinary, and the "vid" console of DiscoveryPLC.Search).
using System.Linq;
using System.Text;
using ZennoRix.Devices;
using ZennoRix.Tools;

namespace PldDevice
{
    public partial class StandInDevice
    {
        /// <summary>
        /// Any other drive command: frame is the whole request (preamble to CRC, CRC checked); a
        /// non-null reply payload is sent back framed with the same command.
        /// </summary>
        partial void OnDriveCommand(byte command, byte[] frame, ref byte[] replyPayloadOrNull);

        partial void HandleDrive()
        {
            byte[] pre = DiscoveryUART.FramePreamble;
            int lo = DiscoveryUART.LengthOffset;
            while (Mode == DeviceMode.Drive)
            {
                // Bytes before a preamble are not a frame.
                int start = 0;
                while (start < Input.Count && !Input.Skip(start).Take(pre.Length).SequenceEqual(pre.Take(Input.Count - start)))
                    start++;
                Input.RemoveRange(0, start);
                if (Input.Count <= lo || Input.Count < lo + Input[lo])
                    return;
                byte[] frame = Input.GetRange(0, lo + Input[lo]).ToArray();
                Input.RemoveRange(0, frame.Length);
                if (frame.Length < lo + 4 || Crc.CalcCRCITT(frame, lo, frame.Length - lo) != 0)
                    continue;
                byte command = frame[DiscoveryUART.CommandOffset];
                switch ((BootloaderCommand)command)
                {
                    case BootloaderCommand.Ping:
                        Send(frame);
                        break;
                    case BootloaderCommand.GetDeviceInfo:
                        SendFrame(command, new byte[] { (byte)Type, (byte)(Serial >> 16), (byte)(Serial >> 8), (byte)Serial });
                        break;
                    case BootloaderCommand.GetVersion:
                        SendFrame(command, new byte[] { (byte)(Version >> 24), (byte)(Version >> 16), (byte)(Version >> 8), (byte)Version });
                        break;
                    case BootloaderCommand.EnterBootloader:
                        Mode = DeviceMode.Bootloader;
                        break;
                    default:
                        byte[] reply = null;
                        OnDriveCommand(command, frame, ref reply);
                        if (reply != null)
                            SendFrame(command, reply);
                        break;
                }
            }
        }

        /// <summary>"vid" gets the address line (type byte, then the low 24 bits of the serial, in hex)
        /// and the version line, each ended by CR LF.</summary>
        partial void HandlePlc()
        {
            string text = Encoding.ASCII.GetString(Input.ToArray());
            int at = text.IndexOf("vid");
            if (at < 0)
                return;
            Input.RemoveRange(0, at + 3);
            uint address = (uint)Type << 24 | Serial & 0xFFFFFF;
            Send(Encoding.ASCII.GetBytes("Y250." + address.ToString("X8") + "\r\nPLCM44." + new FlashVer(Version).VerStr + "\r\n"));
        }
    }
}
