using System;
using System.Linq;
using PldDevice;
using Xunit;
using ZennoRix.Communication;
using ZennoRix.Devices;

// CommUSB through the LibUsbDotNet stand-in, whose one device is the stand-in drive's pty.
public class CommunicationUsbTests
{
    [Fact]
    public void CommUSB_OpenSendRead_ReachesTheDevice_AndTimesOutWhenSilent()
    {
        using (var dev = new StandInDevice(DevTypes.PLD545_G4, 0x00123456, 0x03000005) { Mode = StandInDevice.DeviceMode.Bootloader })
        {
            Environment.SetEnvironmentVariable("LIBUSB_STANDIN_PTY", dev.PortName);
            Environment.SetEnvironmentVariable("LIBUSB_STANDIN_VID", "1FC9");
            Environment.SetEnvironmentVariable("LIBUSB_STANDIN_PID", "8001");
            Environment.SetEnvironmentVariable("LIBUSB_STANDIN_SERIAL", "A1");
            Assert.Single(CommUSB.search(0x1FC9, 0x8001));
            var comm = new CommUSB();
            Assert.False(comm.open(0x1FC9, 0x8001, "B2"));
            Assert.True(comm.open(0x1FC9, 0x8001, "A1"));
            comm.set_read_timeout(1000);
            byte[] answer = comm.send_and_read(new byte[] { 1, 0, 0, (byte)DevTypes.PLD545_G4, 8, 0, 0, 0 });
            Assert.Equal(new byte[] { 0x56, 0x34, 0x12, (byte)DevTypes.PLD545_G4 }, answer.Take(4));
            comm.set_read_timeout(200);
            Assert.Throws<CommTimeoutException>(() => comm.read());
            comm.close();
            Assert.Null(comm.read());

            USBDevDescr found = DiscoveryUSB.Search(0x1FC9, 0x8001, DevFamily.PLD).Single();
            Assert.Equal(new object[] { DevTypes.PLD545_G4, 0x03000005u, true }, new object[] { found.Type, found.VerInt, found.BLMode });
        }
    }
}
