/*
 * Checks that device descriptors parse from the text forms a device reports, build text that
 * parses back to the same fields, and compare and sort by type, media and serial. The first test
 * reads a bootloader line, an online line and a port line; the second builds descriptors and
 * parses their text again. The third checks equality, hashing and ordering, where only the low 24
 * bits of the serial count.
 */
using System;
using System.Linq;
using Xunit;
using ZennoRix.Devices;
using ZennoRix.Tools;

// DevDescr: parse, describe, compare and sort.
public class DevicesDescrTests
{
    [Fact]
    public void Parse_ReadsTheOfflineOnlineAndVcpLayouts()
    {
        var off = new DevDescr("PLD880G2 BL v1.2.3 (00A1B2C3)");
        // The bootloader form packs "1.2.3" as 0x01020003: major and minor in the top two bytes,
        // the build in the low 16 bits.
        Assert.Equal(new object[] { DevTypes.PLD880_G2, true, 0x00A1B2C3u, 0x01020003u }, new object[] { off.Type, off.BLMode, off.Serial, off.VerInt });
        var on = new DevDescr("PLCM-E3,00A1B2C3,2.0.1");
        Assert.Equal(new object[] { DevTypes.PLCME3, false, 0x00A1B2C3u, 0x02000001u }, new object[] { on.Type, on.BLMode, on.Serial, on.VerInt });
        // The port form keeps the whole 32-bit serial, 0x45A1B2C3, as it was written.
        var vcp = new DevDescr("USB: ,PLDS880 L4,UART,1.0.0,45A1B2C3");
        Assert.Equal(new object[] { DevTypes.PLDS880_L4, DevMediaType.UART, 0x45A1B2C3u }, new object[] { vcp.Type, vcp.MediaType, vcp.Serial });
        // A serial field that is not hex makes the whole line unknown rather than giving a partial
        // result.
        Assert.Equal(DevTypes.Unknown, new DevDescr("USB: ,PLD880G2,UART,1.0.0,not-hex").Type);
    }

    [Fact]
    public void Describe_GivesTextThatParsesBackToTheType()
    {
        var d = new UARTDevDescr(DevTypes.PLDB2080S, DevMediaType.UART, new FlashVer(0x01020003), 0x48A1B2C3, true, "COM3", false);
        Assert.Equal("USB: ,PLDB2080S,UART,1.2.3,48A1B2C3", d.FullDescription);
        // The full description omits the prefix, while ToString marks the bootloader-mode
        // descriptor with "BL-".
        Assert.Equal("BL-PLDB2080S,UART,1.2.3,48A1B2C3", d.ToString());
        Assert.Equal(DevFamily.PLD, d.Family);
        foreach (DevTypes t in Enum.GetValues(typeof(DevTypes)))
        {
            var x = new DevDescr(t, DevMediaType.UART, new FlashVer(0x01000000), 0x48A1B2C3, false);
            // Types whose description comes out as "Unknown" have no parseable text and are
            // skipped; every other type must survive the round trip.
            if (x.FullDescription != "Unknown")
            {
                var back = new DevDescr(x.FullDescription);
                Assert.Equal(new object[] { t, DevMediaType.UART, 0x01000000u, 0x48A1B2C3u }, new object[] { back.Type, back.MediaType, back.VerInt, back.Serial });
            }
        }
        // A text serial (FTDI) comes back as its text.
        var ftdi = new FTDIDevDescr(DevTypes.PLCM4x, new FlashVer(0x03000001), "PLCM44A1", false);
        // The round trip starts from OriginalString and must keep the text serial as SerialStr,
        // with no number expected.
        var parsed = new DevDescr(ftdi.OriginalString);
        Assert.Equal(new object[] { DevTypes.PLCM4x, DevMediaType.FTDI, "PLCM44A1" }, new object[] { parsed.Type, parsed.MediaType, parsed.SerialStr });
    }

    [Fact]
    public void Compare_And_Sort_ByTypeMediaSerial_Matching24BitSerials()
    {
        var v = new FlashVer(0u);
        var a = new DevDescr(DevTypes.PLD880_G2, DevMediaType.UART, v, 0x12ABCDEF, false);
        // Only the low 24 bits of the serial are compared, so 0x12ABCDEF matches 0x00ABCDEF, and
        // the differing bootloader flag does not matter.
        Assert.True(a.Equals(new DevDescr(DevTypes.PLD880_G2, DevMediaType.UART, v, 0x00ABCDEF, true)));
        Assert.False(a.Equals(new DevDescr(DevTypes.PLD880_G2, DevMediaType.UART, v, 0x34ABCDEF, false)));
        var usb = new DevDescr(DevTypes.PLD880_G2, DevMediaType.USB, v, 0x00ABCDEF, false);
        Assert.False(a.Equals(usb));
        // With the second argument set, the differing media no longer prevents a match.
        Assert.True(a.Equals(usb, true));
        // Equal descriptors find each other as keys, whatever their versions.
        Assert.Contains(new DevDescr(DevTypes.PLD880_G2, DevMediaType.UART, new FlashVer(0x01000000), 0x00ABCDEF, false), new System.Collections.Generic.HashSet<DevDescr> { a });
        var list = new[] { a, usb, new DevDescr(DevTypes.Pendant, DevMediaType.UART, v, 5u, false), new DevDescr(DevTypes.PLD880_G2, DevMediaType.UART, v, 1u, false) };
        Array.Sort(list);
        // The sort runs by type, then media, then serial. The other type sorts first, the USB
        // descriptor comes before both UART ones, and serial 1 precedes 0x12ABCDEF.
        Assert.Equal(new uint[] { 5, 0x00ABCDEF, 1, 0x12ABCDEF }, list.Select(d => d.Serial));
    }
}
