/*
 * Checks the CRC, version, byte-conversion and update-reminder helpers against known values. It
 * covers CRC check values and frame residues, packing and finding versions, little-endian and
 * dotted-address conversions, and the reminder branches that return without showing a dialog.
 */
using System;
using System.Text;
using Xunit;
using ZennoRix.Tools;

public class ToolsTests
{
    [Fact]
    public void CrcCcittOfAFrameAndItsResidue()
    {
        var crc = new CRCTool();
        crc.Init(CRCTool.CRCCode.CRC_CCITT);
        byte[] check = Encoding.ASCII.GetBytes("123456789");
        // 0x29B1 is the standard CRC-CCITT check value for "123456789"; the table-driven and
        // direct routines must agree on it.
        Assert.Equal(0x29B1UL, crc.crctablefast(check, check.Length));
        Assert.Equal(0x29B1, crc.CalcCRCITT(check, 0, check.Length));

        byte[] frame = { 0x55, 7, 2, 16, 0x12, 0x34, 0, 0 };
        // The CRC covers the five bytes from index 1 and is stored high byte first at indexes 6
        // and 7.
        ulong value = crc.crctablefast(frame, 1, 5);
        frame[6] = (byte)(value >> 8);
        frame[7] = (byte)value;
        // Recomputing over the payload plus its stored CRC leaves a zero residue, which is how a
        // received frame can be checked.
        Assert.Equal(0, crc.CalcCRCITT(frame, 1, 7));
        frame[3] ^= 1;
        // Flipping a single bit breaks the zero residue.
        Assert.NotEqual(0, crc.CalcCRCITT(frame, 1, 7));
    }

    [Fact]
    public void Crc11StaysInElevenBitsAndUnknownCodeKeepsCcitt()
    {
        byte[] data = Encoding.ASCII.GetBytes("123456789");
        var crc = new CRCTool();
        crc.Init(CRCTool.CRCCode.CRC11);
        ulong crc11 = crc.crctablefast(data, data.Length);
        // The CRC11 result must fit in 11 bits, that is, stay below 0x800.
        Assert.True(crc11 < 0x800);
        Assert.NotEqual(crc11, crc.crctablefast(data, 1, data.Length - 1));

        var other = new CRCTool();
        // An undefined code leaves the tool computing CCITT, as the matching check value shows.
        other.Init((CRCTool.CRCCode)4);
        Assert.Equal(0x29B1UL, other.crctablefast(data, data.Length));
    }

    [Fact]
    public void FlashVerParsesFindsAndPacks()
    {
        // Surrounding spaces and a carriage return are ignored when parsing the version.
        Assert.Equal(0x01020003u, new FlashVer(" 1.2.3\r").VerInt);
        Assert.Equal("3.1.7", new FlashVer(0x03010007).VerStr);
        Assert.Equal(0u, new FlashVer("no version here").VerInt);
        Assert.Equal(0u, new FlashVer((string)null).VerInt);

        FlashVer found = FlashVer.Find("STANDARD; PLD880G2; UART; 2.5.300; 1A2B3C");
        // Find picks the dotted field out of a longer line: 2.5.300 packs as 0x02, 0x05 and 300 =
        // 0x012C.
        Assert.Equal(0x0205012Cu, found.VerInt);
        Assert.Equal(found.VerInt, FlashVer.Find(found.VerStr).VerInt);
        // Text with no dotted version gives 0 rather than failing.
        Assert.Equal(0u, FlashVer.Find("serial 1A2B3C").VerInt);
    }

    [Fact]
    public void ConvertorRoundTrips()
    {
        byte[] buf = new byte[4];
        Convertor.UInt32ToArray(0x12345678, buf, 0);
        // Values are stored least significant byte first.
        Assert.Equal(new byte[] { 0x78, 0x56, 0x34, 0x12 }, buf);
        Assert.Equal(0x12345678u, Convertor.ToUInt32(buf, 0));
        Convertor.UInt16ToArray(0xBEEF, buf, 2);
        Assert.Equal(0xBEEF, Convertor.ToUInt16(buf, 2));

        uint ip = Convertor.StringToUIntIp("192.168.1.20");
        Assert.Equal("192.168.1.20", Convertor.UIntIPToString(ip));
        Assert.Equal("192.168.1.20", Convertor.LongToIPAddr(ip, false).ToString());
        // With the flag set, the octets come out in reverse order.
        Assert.Equal("20.1.168.192", Convertor.LongToIPAddr(ip, true).ToString());
        // A string that is not an address converts to 0.
        Assert.Equal(0u, Convertor.StringToUIntIp("not an ip"));
    }

    [Fact]
    public void UpdateReminderBranchesThatShowNoDialog()
    {
        var manager = new UpdReleaseManager(typeof(ToolsTests).Assembly);
        Assert.Equal(606224633, manager.UpdReleaseNeeded(DateTime.Now, 606224633));

        // Before the development start date nothing is asked and the first call returns DateTime.MinValue's seconds.
        int before = manager.UpdReleaseNeeded(new DateTime(2016, 5, 1), 0);
        // The result is the floored seconds from 1970 back to DateTime.MinValue, which is
        // negative.
        Assert.Equal((int)Math.Floor((DateTime.MinValue - new DateTime(1970, 1, 1)).TotalSeconds), before);

        // A reminder time in the future (within one interval) is handed back: nothing is due yet.
        int due = (int)(DateTime.Now.AddDays(2) - new DateTime(1970, 1, 1)).TotalSeconds;
        // A reminder still in the future is handed back unchanged, and no dialog is shown.
        Assert.Equal(due, manager.UpdReleaseNeeded(DateTime.Now, due));
        Assert.Equal("Update available", manager.GetUpdForm.GetRM.GetString("UpdFormTitle"));
    }
}
