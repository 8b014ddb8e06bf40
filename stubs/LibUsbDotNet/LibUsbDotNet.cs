// Stand-in for LibUsbDotNet 2.x (not served by NuGet), with only the members ZennoRix.Communication
// calls. Its one device is a pseudo-terminal named by the environment variable LIBUSB_STANDIN_PTY,
// seen with LIBUSB_STANDIN_VID / LIBUSB_STANDIN_PID (hex) and serial LIBUSB_STANDIN_SERIAL;
// both endpoints (Ep02) read and write that pty.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using LibUsbDotNet.Main;

namespace LibUsbDotNet.Main
{
    public enum ErrorCode { None = 0, IoTimedOut = -5, IoCancelled = -6 }
    public enum ReadEndpointID : byte { Ep02 = 0x82 }
    public enum WriteEndpointID : byte { Ep02 = 0x02 }

    public class UsbDeviceFinder
    {
        public int Vid { get; }
        public int Pid { get; }
        public string SerialNumber { get; }
        public UsbDeviceFinder(int vid, int pid) : this(vid, pid, null) { }
        public UsbDeviceFinder(int vid, int pid, string serial) { Vid = vid; Pid = pid; SerialNumber = serial; }

        internal bool Check(UsbRegistry r)
        {
            return r.Vid == Vid && r.Pid == Pid && (SerialNumber == null || SerialNumber == r.SerialNumber);
        }
    }

    public class UsbRegistry
    {
        public int Vid { get; internal set; }
        public int Pid { get; internal set; }
        public string SerialNumber { get; internal set; }
        internal string Path;
        public UsbDevice Device => new UsbDevice(Path) { Info = new LibUsbDotNet.Info.UsbDeviceInfo { SerialString = SerialNumber } };
    }

    public class UsbRegDeviceList : List<UsbRegistry>
    {
        public UsbRegDeviceList FindAll(UsbDeviceFinder finder)
        {
            var list = new UsbRegDeviceList();
            list.AddRange(base.FindAll(finder.Check));
            return list;
        }
    }
}

namespace LibUsbDotNet.Info
{
    public class UsbDeviceInfo
    {
        public string SerialString { get; internal set; }
    }
}

namespace LibUsbDotNet
{
    public interface IUsbDevice
    {
        bool SetConfiguration(byte config);
        bool ClaimInterface(int interfaceID);
        bool ReleaseInterface(int interfaceID);
    }

    public class UsbDevice : IUsbDevice
    {
        internal int Fd = -1;

        internal UsbDevice(string path)
        {
            Fd = open(path, 2 | 0x100); // O_RDWR | O_NOCTTY
            if (Fd < 0)
                throw new IOException("cannot open " + path);
        }

        public static UsbRegDeviceList AllDevices
        {
            get
            {
                var list = new UsbRegDeviceList();
                string path = Environment.GetEnvironmentVariable("LIBUSB_STANDIN_PTY");
                if (!string.IsNullOrEmpty(path) && File.Exists(path))
                    list.Add(new UsbRegistry
                    {
                        Path = path,
                        Vid = Convert.ToInt32(Environment.GetEnvironmentVariable("LIBUSB_STANDIN_VID") ?? "0", 16),
                        Pid = Convert.ToInt32(Environment.GetEnvironmentVariable("LIBUSB_STANDIN_PID") ?? "0", 16),
                        SerialNumber = Environment.GetEnvironmentVariable("LIBUSB_STANDIN_SERIAL") ?? ""
                    });
                return list;
            }
        }

        public static UsbDevice OpenUsbDevice(UsbDeviceFinder finder)
        {
            var found = AllDevices.FindAll(finder);
            return found.Count == 0 ? null : found[0].Device;
        }

        public LibUsbDotNet.Info.UsbDeviceInfo Info { get; internal set; }

        public bool IsOpen => Fd >= 0;

        public bool Close()
        {
            if (Fd >= 0)
                close(Fd);
            Fd = -1;
            return true;
        }

        /// <summary>
        /// These three ignore their argument and always return true in this stub, whereas
        /// LibUsbDotNet passes the request to the USB driver and can report failure.
        /// </summary>
        public bool SetConfiguration(byte config) { return true; }
        public bool ClaimInterface(int interfaceID) { return true; }
        public bool ReleaseInterface(int interfaceID) { return true; }

        public UsbEndpointReader OpenEndpointReader(ReadEndpointID id) { return new UsbEndpointReader(this); }
        public UsbEndpointWriter OpenEndpointWriter(WriteEndpointID id) { return new UsbEndpointWriter(this); }

        [StructLayout(LayoutKind.Sequential)]
        internal struct PollFd { public int fd; public short events; public short revents; }
        [DllImport("libc")] internal static extern int open(string path, int flags);
        [DllImport("libc")] internal static extern int close(int fd);
        [DllImport("libc")] internal static extern int poll(ref PollFd fds, IntPtr nfds, int timeout);
        [DllImport("libc")] internal static extern IntPtr read(int fd, byte[] buf, IntPtr count);
        [DllImport("libc")] internal static extern IntPtr write(int fd, byte[] buf, IntPtr count);
    }

    public class UsbEndpointReader
    {
        private readonly UsbDevice dev;
        internal UsbEndpointReader(UsbDevice d) { dev = d; }

        // One read of whatever the device has sent, waiting at most timeout ms (negative: forever).
        public ErrorCode Read(byte[] buffer, int timeout, out int transferLength)
        {
            transferLength = 0;
            var pfd = new UsbDevice.PollFd { fd = dev.Fd, events = 1 };
            // poll gives -1 (EINTR) when Mono's GC stops the thread: wait again for the time left.
            DateTime end = DateTime.Now.AddMilliseconds(timeout);
            int ready;
            while ((ready = UsbDevice.poll(ref pfd, (IntPtr)1, timeout < 0 ? -1 : Math.Max(0, (int)(end - DateTime.Now).TotalMilliseconds))) < 0
                && (timeout < 0 || DateTime.Now < end))
            {
            }
            if (ready <= 0)
                return ErrorCode.IoTimedOut;
            transferLength = Math.Max(0, (int)UsbDevice.read(dev.Fd, buffer, (IntPtr)buffer.Length));
            return transferLength > 0 ? ErrorCode.None : ErrorCode.IoCancelled;
        }

        // Drops what the device has sent so far.
        public ErrorCode ReadFlush()
        {
            int n;
            byte[] buf = new byte[4096];
            while (Read(buf, 0, out n) == ErrorCode.None) { }
            return ErrorCode.None;
        }
    }

    public class UsbEndpointWriter
    {
        private readonly UsbDevice dev;
        internal UsbEndpointWriter(UsbDevice d) { dev = d; }

        public ErrorCode Write(byte[] buffer, int timeout, out int transferLength)
        {
            // The timeout is ignored in this stub, so write blocks on the pty for as long as it
            // takes, whereas LibUsbDotNet gives up with IoTimedOut after timeout milliseconds.
            transferLength = (int)UsbDevice.write(dev.Fd, buffer, (IntPtr)buffer.Length);
            return transferLength == buffer.Length ? ErrorCode.None : ErrorCode.IoCancelled;
        }
    }
}
