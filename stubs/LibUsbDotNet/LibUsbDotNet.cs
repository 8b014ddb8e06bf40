// Stand-in for LibUsbDotNet 2.x (not served by NuGet), with only the members ZennoRix.Communication
// calls. Its one device is a pseudo-terminal named by the environment variable LIBUSB_STANDIN_PTY,
// seen with LIBUSB_STANDIN_VID / LIBUSB_STANDIN_PID (hex) and serial LIBUSB_STANDIN_SERIAL;
// both endpoints (Ep02) read and write that pty.
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using LibUsbDotNet.Main;

namespace LibUsbDotNet.Main
{
    public enum ErrorCode { None = 0, IoTimedOut = -5, IoCancelled = -6, DeviceNotFound = -2 }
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
        public UsbDevice Device => new UsbDevice(Path);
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
        internal FileStream Stream;

        internal UsbDevice(string path)
        {
            Stream = new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite, 1, false);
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

        public bool IsOpen => Stream != null;

        public bool Close()
        {
            Stream?.Dispose();
            Stream = null;
            return true;
        }

        public bool SetConfiguration(byte config) { return true; }
        public bool ClaimInterface(int interfaceID) { return true; }
        public bool ReleaseInterface(int interfaceID) { return true; }

        public UsbEndpointReader OpenEndpointReader(ReadEndpointID id) { return new UsbEndpointReader(this); }
        public UsbEndpointWriter OpenEndpointWriter(WriteEndpointID id) { return new UsbEndpointWriter(this); }
    }

    public class UsbEndpointReader
    {
        private readonly UsbDevice dev;
        private Task<int> pending;
        private byte[] pendingBuf = new byte[4096];
        internal UsbEndpointReader(UsbDevice d) { dev = d; }

        // One read of whatever the device has sent, waiting at most timeout ms (negative: forever).
        public ErrorCode Read(byte[] buffer, int timeout, out int transferLength)
        {
            transferLength = 0;
            if (pending == null)
                pending = dev.Stream.ReadAsync(pendingBuf, 0, Math.Min(buffer.Length, pendingBuf.Length));
            if (!pending.Wait(timeout < 0 ? Timeout.Infinite : timeout))
                return ErrorCode.IoTimedOut;
            int n = pending.IsFaulted ? 0 : pending.Result;
            pending = null;
            Array.Copy(pendingBuf, buffer, n);
            transferLength = n;
            return n > 0 ? ErrorCode.None : ErrorCode.IoCancelled;
        }

        // Drops what the device has sent so far.
        public ErrorCode ReadFlush()
        {
            int n;
            byte[] buf = new byte[4096];
            while (Read(buf, 10, out n) == ErrorCode.None) { }
            return ErrorCode.None;
        }
    }

    public class UsbEndpointWriter
    {
        private readonly UsbDevice dev;
        internal UsbEndpointWriter(UsbDevice d) { dev = d; }

        public ErrorCode Write(byte[] buffer, int timeout, out int transferLength)
        {
            dev.Stream.Write(buffer, 0, buffer.Length);
            dev.Stream.Flush();
            transferLength = buffer.Length;
            return ErrorCode.None;
        }
    }
}
