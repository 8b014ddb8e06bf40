using System.Text;
using System.Threading;
using PldDevice;
using Xunit;
using ZennoRix.Devices;

// Serial discovery of ZennoRix.Devices against the stand-in drive on a pty linked as /dev/ttyUSB<n>.
public class DevicesDiscoveryTests
{
    const uint Serial = 0x00A1B2C3, Version = 0x03010007;

    // The stand-in drive, answering in Plc mode (where its binary requests stay unanswered) the next
    // requests with the given commands by frames of the given payloads.
    class ScriptedDrive : StandInDevice
    {
        public ScriptedDrive() : base(DevTypes.PLD880_G2, DevicesDiscoveryTests.Serial, DevicesDiscoveryTests.Version) { }

        public void Answer(params (BootloaderCommand command, byte[] payload)[] replies)
        {
            Mode = DeviceMode.Plc;
            new Thread(() =>
            {
                foreach (var reply in replies)
                {
                    while (!Take(reply.command))
                        Thread.Sleep(2);
                    SendFrame((byte)reply.command, reply.payload);
                }
            }) { IsBackground = true }.Start();
        }

        // The info and version requests carry no parameter: the command byte is the third from the end.
        bool Take(BootloaderCommand command)
        {
            lock (Input)
            {
                if (Input.Count < 8 || Input[Input.Count - 3] != (byte)command)
                    return false;
                Input.Clear();
                return true;
            }
        }
    }

    [Fact]
    public void GetAvailableSerialPorts_ListsTheDevicesPort()
    {
        using (var dev = new StandInDevice(DevTypes.PLD880_G2, Serial, Version))
            Assert.Contains(dev.PortName, DiscoveryUartV2.GetAvailableSerialPorts());
    }

    [Fact]
    public void SearchBinary_IdentifiesTheDrive_AndNullWhereNothingAnswers()
    {
        using (var dev = new ScriptedDrive())
        {
            UARTDevDescr d = DiscoveryUART.SearchBinary(DevFamily.PLD, dev.PortName);
            Assert.Equal(DevTypes.PLD880_G2, d.Type);
            Assert.Equal((uint)DevTypes.PLD880_G2 << 24 | Serial, d.Serial);
            Assert.Equal(Version, d.VerInt);
            Assert.True(d.IsBinaryProto);
            Assert.False(d.BLMode);
            Assert.Equal(dev.PortName, d.PortName);
            // Another family is not reported.
            Assert.Null(DiscoveryUART.SearchBinary(DevFamily.THC, dev.PortName));
            dev.Mode = StandInDevice.DeviceMode.Plc;
            Assert.Null(DiscoveryUART.SearchBinary(DevFamily.Any, dev.PortName));
            // Short frames (error replies): to the info request no device, to the version request no version.
            dev.Answer((BootloaderCommand.GetDeviceInfo, new byte[0]));
            Assert.Null(DiscoveryUART.SearchBinary(DevFamily.Any, dev.PortName));
            dev.Answer((BootloaderCommand.GetDeviceInfo, new byte[] { (byte)DevTypes.PLD880_G2, 0xA1, 0xB2, 0xC3 }), (BootloaderCommand.GetVersion, new byte[0]));
            d = DiscoveryUART.SearchBinary(DevFamily.Any, dev.PortName);
            Assert.Equal(new object[] { DevTypes.PLD880_G2, 0u }, new object[] { d.Type, d.VerInt });
        }
    }

    [Fact]
    public void SendBinaryBootloaderCommand_PutsTheDriveIntoBootloader_WhereSearchFindsIt()
    {
        using (var dev = new StandInDevice(DevTypes.PLDB2080S, Serial, Version))
        {
            Assert.Null(DiscoveryUART.Search(DevFamily.Any, dev.PortName));
            DiscoveryUART.SendBinaryBootloaderCommand(dev.PortName);
            Assert.Equal(StandInDevice.DeviceMode.Bootloader, dev.Mode);
            UARTDevDescr d = DiscoveryUART.Search(DevFamily.PLD, dev.PortName);
            Assert.Equal(DevTypes.PLDB2080S, d.Type);
            Assert.Equal((uint)DevTypes.PLDB2080S << 24 | Serial, d.Serial);
            Assert.Equal(Version, d.VerInt);
            Assert.True(d.BLMode);
            Assert.False(d.IsBinaryProto);
        }
    }

    [Fact]
    public void DiscoveryPLC_Search_ReadsAddressAndVersionLines()
    {
        using (var dev = new StandInDevice(DevTypes.PLCM4x, Serial, 0x01020003) { Mode = StandInDevice.DeviceMode.Plc })
        {
            UARTDevDescr d = DiscoveryPLC.Search(DevFamily.Any, dev.PortName);
            Assert.Equal(DevTypes.PLCM4x, d.Type);
            Assert.Equal((uint)DevTypes.PLCM4x << 24 | Serial, d.Serial);
            Assert.Equal("1.2.3", d.VerStr);
            // An address line that is not hex gives no address.
            dev.Mode = StandInDevice.DeviceMode.Drive;
            dev.Send(Encoding.ASCII.GetBytes("Y250.ZZA1B2C3\r\nPLCM44.1.2.3\r\n"));
            d = DiscoveryPLC.Search(DevFamily.Any, dev.PortName);
            Assert.Equal(new object[] { DevTypes.Unknown, 0u }, new object[] { d.Type, d.Serial });
        }
    }
}
