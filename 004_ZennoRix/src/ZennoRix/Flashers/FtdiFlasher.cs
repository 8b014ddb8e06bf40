using ZennoRix.Devices;
using FtdiDriver;

namespace ZennoRix.Flashers
{
    /// <summary>
    /// Bootloader link over the FTDI D2XX adapter of the device, opened by its serial: the frame
    /// channel of FtdiDevice.
    /// </summary>
    internal class FtdiFlasher : FtdiDevice
    {
        public FtdiFlasher(DevDescr device)
        {
            SetRawData(device.SerialStr);
        }
    }
}
