// Stand-in for the drive hardware: one device on a pseudo-terminal. The slave end is linked as the
// next free /dev/ttyUSB<n> (root only; otherwise PortName is the /dev/pts path), the program under
// test opens it as a serial port, and this class answers on the master end from its own state.
// The protocol handlers are partial methods in the other files of this project.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;
using ZennoRix.Devices;
using ZennoRix.Tools;

namespace PldDevice
{
    public partial class StandInDevice : IDisposable
    {
        /// <summary>Drive: binary 921600 protocol; Bootloader: bootloader frames (57600); Text: the
        /// 19200 text drive protocol; Plc: the DiscoveryPLC "vid" console.</summary>
        public enum DeviceMode { Drive, Bootloader, Text, Plc }

        private static readonly object LinkLock = new object();
        private static int nextLink;
        private readonly int master, slave;
        private readonly string link;
        private readonly Thread reader;
        private volatile bool stop;

        public DevTypes Type { get; }
        public uint Serial { get; }
        /// <summary>major &lt;&lt; 24 | minor &lt;&lt; 16 | build.</summary>
        public uint Version { get; set; }
        public DeviceMode Mode { get; set; }
        public string PortName { get; }
        /// <summary>The pty itself (PortName links to it when the link could be made).</summary>
        public string PtyName { get; }

        /// <summary>Bytes received and not yet consumed by a handler; handlers run under lock (Input).</summary>
        protected List<byte> Input { get; } = new List<byte>();

        /// <summary>CRC-CCITT of the binary frames.</summary>
        protected readonly CRCTool Crc = new CRCTool();

        public StandInDevice(DevTypes type, uint serial, uint version)
        {
            Type = type;
            Serial = serial;
            Version = version;
            Crc.Init(CRCTool.CRCCode.CRC_CCITT);
            master = posix_openpt(O_RDWR | O_NOCTTY);
            if (master < 0 || grantpt(master) != 0 || unlockpt(master) != 0)
                throw new InvalidOperationException("no pty");
            string slavePath = Marshal.PtrToStringAnsi(ptsname(master));
            slave = open(slavePath, O_RDWR | O_NOCTTY);
            var tio = new byte[256];
            tcgetattr(slave, tio);
            cfmakeraw(tio);
            tcsetattr(slave, 0, tio);
            PtyName = PortName = slavePath;
            // Names are not reused at once within a process, so work left running on a gone device's
            // port cannot reach the next device.
            lock (LinkLock)
                for (int i = 0; i < 256; i++)
                {
                    string name = "/dev/ttyUSB" + (nextLink + i) % 256;
                    if (symlink(slavePath, name) == 0)
                    {
                        PortName = link = name;
                        nextLink = (nextLink + i + 1) % 256;
                        break;
                    }
                    if (Marshal.GetLastWin32Error() != EEXIST)
                        break;
                }
            reader = new Thread(ReadLoop) { IsBackground = true, Name = "StandInDevice " + PortName };
            reader.Start();
        }

        public void Send(byte[] bytes)
        {
            bool sent = false;
            SendLink(bytes, ref sent);
            if (sent)
                return;
            for (int done = 0; done < bytes.Length;)
            {
                byte[] rest = new byte[bytes.Length - done];
                Array.Copy(bytes, done, rest, 0, rest.Length);
                int n = (int)write(master, rest, (IntPtr)rest.Length);
                if (n <= 0)
                    return;
                done += n;
            }
        }

        /// <summary>Sends one binary frame: preamble, length, command, payload, CRC (high byte first).</summary>
        protected void SendFrame(byte command, byte[] payload)
        {
            byte[] pre = DiscoveryUART.FramePreamble;
            int lo = DiscoveryUART.LengthOffset;
            byte[] frame = new byte[lo + 4 + payload.Length];
            pre.CopyTo(frame, 0);
            frame[lo] = (byte)(frame.Length - lo);
            frame[DiscoveryUART.CommandOffset] = command;
            payload.CopyTo(frame, DiscoveryUART.CommandOffset + 1);
            ushort crc = Crc.CalcCRCITT(frame, lo, frame.Length - lo - 2);
            frame[frame.Length - 2] = (byte)(crc >> 8);
            frame[frame.Length - 1] = (byte)crc;
            Send(frame);
        }

        partial void HandleDrive();
        partial void HandleBootloader();
        partial void HandleText();
        partial void HandlePlc();

        private void ReadLoop()
        {
            var buf = new byte[4096];
            var pfd = new PollFd { fd = master, events = POLLIN };
            DateTime last = DateTime.Now;
            while (!stop)
            {
                if (poll(ref pfd, (IntPtr)1, 100) <= 0 || (pfd.revents & POLLIN) == 0)
                {
                    // A request left incomplete for half a second is dropped, as a device's receive timeout does.
                    lock (Input)
                        if (Input.Count > 0 && (DateTime.Now - last).TotalMilliseconds > 500)
                            Input.Clear();
                    if ((pfd.revents & POLLIN) == 0 && pfd.revents != 0)
                        Thread.Sleep(50);
                    continue;
                }
                int n = (int)read(master, buf, (IntPtr)buf.Length);
                if (n <= 0)
                    continue;
                last = DateTime.Now;
                lock (Input)
                {
                    for (int i = 0; i < n; i++)
                        Input.Add(buf[i]);
                    bool handled = false;
                    HandleLink(ref handled);
                    if (!handled)
                    switch (Mode)
                    {
                        case DeviceMode.Drive: HandleDrive(); break;
                        case DeviceMode.Bootloader: HandleBootloader(); break;
                        case DeviceMode.Text: HandleText(); break;
                        case DeviceMode.Plc: HandlePlc(); break;
                    }
                }
            }
        }

        /// <summary>The device goes away: its link, its pty and its thread.</summary>
        public void Dispose()
        {
            stop = true;
            reader.Join();
            if (link != null)
                unlink(link);
            close(slave);
            close(master);
        }

        private const int O_RDWR = 2, O_NOCTTY = 0x100, EEXIST = 17;
        private const short POLLIN = 1;

        [StructLayout(LayoutKind.Sequential)]
        private struct PollFd { public int fd; public short events; public short revents; }

        [DllImport("libc", SetLastError = true)] private static extern int posix_openpt(int flags);
        [DllImport("libc")] private static extern int grantpt(int fd);
        [DllImport("libc")] private static extern int unlockpt(int fd);
        [DllImport("libc")] private static extern IntPtr ptsname(int fd);
        [DllImport("libc", SetLastError = true)] private static extern int open(string path, int flags);
        [DllImport("libc")] private static extern int close(int fd);
        [DllImport("libc")] private static extern int tcgetattr(int fd, byte[] termios);
        [DllImport("libc")] private static extern void cfmakeraw(byte[] termios);
        [DllImport("libc")] private static extern int tcsetattr(int fd, int action, byte[] termios);
        [DllImport("libc", SetLastError = true)] private static extern int symlink(string target, string linkpath);
        [DllImport("libc")] private static extern int unlink(string path);
        [DllImport("libc", SetLastError = true)] private static extern int poll(ref PollFd fds, IntPtr nfds, int timeout);
        [DllImport("libc", SetLastError = true)] private static extern IntPtr read(int fd, byte[] buf, IntPtr count);
        [DllImport("libc", SetLastError = true)] private static extern IntPtr write(int fd, byte[] buf, IntPtr count);
    }
}
