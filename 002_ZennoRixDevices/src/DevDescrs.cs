using System.Net;
using ZennoRix.Tools;

namespace ZennoRix.Devices
{
    /// <summary>A device on a serial port, found by DiscoveryUART or DiscoveryPLC.</summary>
    public class UARTDevDescr : DevDescr
    {
        public UARTDevDescr(DevTypes type, DevMediaType media, FlashVer version, uint serial, bool bootloader, string portName, bool isBinaryProto)
            : base(type, media, version, serial, bootloader)
        {
            PortName = portName;
            IsBinaryProto = isBinaryProto;
        }

        public string PortName { get; }
        public bool IsBinaryProto { get; }
    }

    /// <summary>A device behind an FTDI D2XX cable, known by the cable's serial text.</summary>
    public class FTDIDevDescr : DevDescr
    {
        public FTDIDevDescr(DevTypes type, FlashVer version, string serial, bool bootloader)
            : base(type, DevMediaType.FTDI, version, serial, bootloader) { }

        public override bool BLMode
        {
            get { return mBootloader; }
            set { mBootloader = value; }
        }
    }

    /// <summary>A device on a raw USB bulk link.</summary>
    public class USBDevDescr : DevDescr
    {
        public USBDevDescr(DevTypes type, FlashVer version, uint serial, bool bootloader, ushort vid, ushort pid)
            : base(type, DevMediaType.USB, version, serial, bootloader)
        {
            VID = vid;
            PID = pid;
        }

        public ushort VID { get; }
        public ushort PID { get; }
    }

    /// <summary>A device on the network: its address and the local interface that reached it.</summary>
    public class IPDevDescr : DevDescr
    {
        public IPDevDescr(DevTypes type, FlashVer version, uint serial, bool bootloader, IPAddress address, IPAddress iface)
            : base(type, DevMediaType.IP, version, serial, bootloader)
        {
            Address = address;
            Interface = iface;
        }

        public IPAddress Address { get; }
        public IPAddress Interface { get; }
    }
}
