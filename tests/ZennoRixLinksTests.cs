/*
 * Checks the ZennoRix FTDI, USB and UDP links against a bootloader-mode StandInDevice, then
 * flashes an image over USB and UDP. Each test builds the device first. For FTDI and USB, it then
 * points the stub libraries at the device's pty through process-wide environment variables, which
 * must be set before the comm object lists or opens anything. For UDP, ListenUdp serves the device
 * on the loopback port. Each link test then runs its comm class and its Discovery search. Flash
 * drives FlasherFactory and checks the progress and completion callbacks against the device's
 * stored image.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using PldDevice;
using Xunit;
using ZennoRix.Communication;
using ZennoRix.Devices;
using ZennoRix.Flashers;
using ZennoRix.Tools;

// The ZennoRix links other than the serial port, each on its stand-in (FTDI D2XX: stubs/ftd2xx over the
// stand-in drive's pty; USB: stubs/LibUsbDotNet; UDP: the drive at 127.0.0.1:5002 in the test command's
// own network namespace), and flashing over each of them through FlasherFactory.
public class ZennoRixLinksTests
{
    /// <summary>
    /// Only the low 24 bits carry the serial, because the device's 32-bit id puts its type byte on
    /// top: (uint)type &lt;&lt; 24 | Serial.
    /// </summary>
    private const uint Serial = 0x00A1B2C3;
    /// <summary>
    /// The request every link test sends. Its reply holds the device id at offset 0 and the version
    /// at offset 8, as AssertIsDrive reads them.
    /// </summary>
    private static readonly byte[] Probe = { 1, 0, 0, 12, 8, 0, 0, 0 };
    /// <summary>
    /// 3000 bytes where byte i is (i * 7 + 1) truncated to a byte, e.g. i = 37 gives 260, stored as
    /// 4. A shifted or dropped byte therefore fails the final image comparison.
    /// </summary>
    private static readonly byte[] Image = Enumerable.Range(0, 3000).Select(i => (byte)(i * 7 + 1)).ToArray();

    /// <summary>
    /// Runs once before any test uses the class and overwrites any earlier copy. If ZENNORIX_STUBS
    /// is unset, Path.Combine gets null and the type initializer throws.
    /// </summary>
    static ZennoRixLinksTests()
    {
        // Mono looks for FTD2XX.dll beside the assembly that imports it (CommFTDI's), wherever the runner copied it.
        File.Copy(Path.Combine(Environment.GetEnvironmentVariable("ZENNORIX_STUBS"), "ftd2xx", "ftd2xx.so"),
            Path.Combine(Path.GetDirectoryName(typeof(CommFTDI).Assembly.Location), "FTD2XX.dll"), true);
    }

    private static StandInDevice Bootloader(DevTypes type, uint version)
    {
        // Bootloader mode is what the discovery tests later see as BLMode true.
        return new StandInDevice(type, Serial, version) { Mode = StandInDevice.DeviceMode.Bootloader };
    }

    private static void OnFtdi(StandInDevice dev, string cableSerial)
    {
        // The cable serial given here is the only port GetPorts lists and the only name open
        // accepts.
        Environment.SetEnvironmentVariable("ZENNORIX_FTDI_PTY", dev.PortName);
        Environment.SetEnvironmentVariable("ZENNORIX_FTDI_SERIAL", cableSerial);
    }

    private static void OnUsb(StandInDevice dev)
    {
        Environment.SetEnvironmentVariable("LIBUSB_STANDIN_PTY", dev.PortName);
        Environment.SetEnvironmentVariable("LIBUSB_STANDIN_VID", "1FC9");
        Environment.SetEnvironmentVariable("LIBUSB_STANDIN_PID", "8001");
        // The serial text the device gives its USB port: its 32-bit id (type byte on top), as discovery reads it.
        Environment.SetEnvironmentVariable("LIBUSB_STANDIN_SERIAL", ((uint)dev.Type << 24 | Serial).ToString("X8"));
    }

    private static void AssertIsDrive(byte[] answer, DevTypes type, uint version)
    {
        Assert.Equal((uint)type << 24 | Serial, Convertor.ToUInt32(answer, 0));
        Assert.Equal(version, Convertor.ToUInt32(answer, 8));
    }

    /// <summary>CreateFlasher, then Program: the drive holds the image, the bytes left count down to 0
    /// once, and completion comes once, with success.</summary>
    private static void Flash(DevDescr device, StandInDevice dev)
    {
        IFlasher flasher = new FlasherFactory().CreateFlasher(device);
        var left = new List<int>();
        var completions = new List<string>();
        var done = new ManualResetEventSlim();
        // Progress reported against any total other than the image length is recorded as -1, which
        // breaks the strictly descending check below.
        flasher.OnProgress += (total, rest) => { lock (left) left.Add(total == Image.Length ? rest : -1); };
        flasher.OnCompeleted += (d, ok, error) => { lock (completions) completions.Add(ok + ":" + error); done.Set(); };
        flasher.Program(Image);
        Assert.True(done.Wait(30000));
        // Gives late callbacks time to arrive, so that a second completion or a stray progress
        // report still fails the test.
        Thread.Sleep(300);
        Assert.Equal(new[] { "True:" }, completions);
        // The list must equal its own distinct values sorted descending, so it strictly decreases
        // with no repeats.
        Assert.Equal(left.Distinct().OrderByDescending(n => n), left);
        Assert.Equal(0, left.Last());
        Assert.Equal(Image, dev.Image.ToArray());
    }

    [Fact]
    public void CommFTDI_ListsOpensSendsReadsCloses_AndDiscoveryFTDI_TypesTheCable()
    {
        using (var dev = Bootloader(DevTypes.PLCM4x, 0x03000001))
        {
            OnFtdi(dev, "PLCM44A1");
            var comm = new CommFTDI();
            Assert.Equal(new[] { "PLCM44A1" }, comm.GetPorts());
            // A cable serial not offered by the stub is refused.
            Assert.False(comm.open("PLCM44B2"));
            Assert.True(comm.open("PLCM44A1"));
            // Packets and replies longer than the 3000-byte buffers are refused.
            Assert.Throws<ArgumentOutOfRangeException>(() => comm.send(new byte[3001]));
            Assert.Throws<ArgumentOutOfRangeException>(() => comm.read(3001));
            comm.send(Probe);
            byte[] answer = null;
            // Polls for up to about one second in 10 ms steps, since read returns null until the
            // 12 bytes are there.
            for (int i = 0; i < 100 && (answer = comm.read(12)) == null; i++)
                Thread.Sleep(10);
            AssertIsDrive(answer, DevTypes.PLCM4x, 0x03000001);
            // After the reply, nothing else is waiting.
            Assert.Null(comm.read());
            comm.close();
            Assert.Throws<CommClosedException>(() => comm.send(Probe));

            var found = (FTDIDevDescr)DiscoveryFTDI.Search(comm.GetPorts(), 0x03000001).Single();
            Assert.Equal(new object[] { DevTypes.PLCM4x, "PLCM44A1", 0x03000001u }, new object[] { found.Type, found.SerialStr, found.VerInt });
        }
    }

    private class SerialChecker : IPacketChecker
    {
        public uint Serial;
        public byte[] prepare(byte[] packet) { return packet; }
        /// <summary>
        /// Compares only the low 24 bits of the first word. Returning null rejects the answer,
        /// which send_and_read turns into CommInvalidAnswerException.
        /// </summary>
        public byte[] parse(byte[] packet) { return (Convertor.ToUInt32(packet, 0) & 0xFFFFFF) == Serial ? packet : null; }
    }

    [Fact]
    public void CommUSB_OpensBySerial_PacketCheckerRejectsAnother_TimesOut_AndDiscoveryUSB_FindsTheDrive()
    {
        using (var dev = Bootloader(DevTypes.PLD545_G4, 0x02000005))
        {
            OnUsb(dev);
            var comm = new CommUSB();
            // Appending "0" below yields a serial that no device reports.
            string usbSerial = CommUSB.search(0x1FC9, 0x8001).Single().SerialNumber;
            Assert.False(comm.open(0x1FC9, 0x8001, usbSerial + "0"));
            Assert.True(comm.open(0x1FC9, 0x8001, usbSerial));
            comm.set_read_timeout(1000);
            var checker = new SerialChecker { Serial = Serial };
            comm.set_pack_checker(checker);
            AssertIsDrive(comm.send_and_read(Probe), DevTypes.PLD545_G4, 0x02000005);
            // The comm keeps this same checker object, so changing the field makes the next answer
            // fail the check.
            checker.Serial = Serial + 1;
            Assert.Throws<CommInvalidAnswerException>(() => comm.send_and_read(Probe));
            comm.set_read_timeout(200);
            // No request is outstanding, so read waits the 200 ms and then throws.
            Assert.Throws<CommTimeoutException>(() => comm.read());
            comm.close();

            USBDevDescr found = DiscoveryUSB.Search(0x1FC9, 0x8001, DevFamily.PLD).Single();
            Assert.Equal(new object[] { DevTypes.PLD545_G4, 0x02000005u, true }, new object[] { found.Type, found.VerInt, found.BLMode });
        }
    }

    [Fact]
    public void CommUDP_SendRead_TimesOut_AndDiscoveryUDP_FindsTheDrive()
    {
        using (var dev = Bootloader(DevTypes.PLD545_G4, 0x02000005))
        using (dev.ListenUdp())
        {
            var comm = new CommUDP();
            Assert.True(comm.open("127.0.0.1", 5002));
            comm.read_timeout = 1000;
            comm.send(Probe);
            AssertIsDrive(comm.read(), DevTypes.PLD545_G4, 0x02000005);
            comm.read_timeout = 200;
            Assert.Throws<CommTimeoutException>(() => comm.read());
            comm.close();

            IPDevDescr found = DiscoveryUDP.Search().Single();
            // Both Address and Interface are loopback because the device answers on 127.0.0.1.
            Assert.Equal(new object[] { DevTypes.PLD545_G4, (uint)DevTypes.PLD545_G4 << 24 | Serial, 0x02000005u, true, IPAddress.Loopback, IPAddress.Loopback },
                new object[] { found.Type, found.Serial, found.VerInt, found.BLMode, found.Address, found.Interface });
        }
    }

    [Fact]
    public void Flash_V2OverUsb()
    {
        using (var dev = Bootloader(DevTypes.PLD545_G4, 0x02000005))
        {
            OnUsb(dev);
            // Unlike the discovery test, the descriptor is built by hand with the device's type,
            // version and serial.
            Flash(new USBDevDescr(DevTypes.PLD545_G4, new FlashVer(0x02000005), Serial, false, 0x1FC9, 0x8001), dev);
        }
    }

    [Fact]
    public void Flash_V2OverIp()
    {
        using (var dev = Bootloader(DevTypes.PLD545_G4, 0x02000005))
        using (dev.ListenUdp())
            Flash(new IPDevDescr(DevTypes.PLD545_G4, new FlashVer(0x02000005), Serial, false, IPAddress.Loopback, IPAddress.Loopback), dev);
    }

    [Fact]
    public void Flash_V3OverIp()
    {
        // Differs from Flash_V2OverIp only in device type and in the 0x03 top byte of the version.
        using (var dev = Bootloader(DevTypes.PLD880_G2, 0x03000002))
        using (dev.ListenUdp())
            Flash(new IPDevDescr(DevTypes.PLD880_G2, new FlashVer(0x03000002), Serial, false, IPAddress.Loopback, IPAddress.Loopback), dev);
    }
}
