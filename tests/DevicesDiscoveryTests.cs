using PldDevice;
using Xunit;
using ZennoRix.Devices;

// Serial discovery of ZennoRix.Devices against the stand-in drive on a pty linked as /dev/ttyUSB<n>.
public class DevicesDiscoveryTests
{
    const uint Serial = 0x00A1B2C3, Version = 0x03010007;

    [Fact]
    public void GetAvailableSerialPorts_ListsTheDevicesPort()
    {
        using (var dev = new StandInDevice(DevTypes.PLD880_G2, Serial, Version))
            Assert.Contains(dev.PortName, DiscoveryUartV2.GetAvailableSerialPorts());
    }

    [Fact]
    public void SearchBinary_IdentifiesTheDrive_AndNullWhereNothingAnswers()
    {
        using (var dev = new StandInDevice(DevTypes.PLD880_G2, Serial, Version))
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
        }
    }
}
