namespace PldConfigurator.Core.Constants
{
    /// <summary>
    /// Protocol values of the drive, defined once here.
    /// Binary frame: [header: 4][length][command][data...][crc hi][crc lo]; the length counts from
    /// the length byte through the CRC; the CRC (CCITT) covers length..data.
    /// Text protocol (19200 baud console): one command per line, ended by CR LF; the drive answers
    /// with one line per item, ended by CR LF:
    ///   a variable      "v 3 RW SPEED = 2.5"  (type x or v, index, RO or RW, name, invariant number)
    ///   a motor profile "r 0 Default"         (type r, index, name)
    /// </summary>
    public static partial class PldConstants
    {
        /// <summary>The 4-byte frame preamble of ZennoRix DiscoveryUART.</summary>
        public static byte[] GetCommandPackageHeader => ZennoRix.Devices.DiscoveryUART.FramePreamble;

        /// <summary>Groups: 1 type (x, v), 2 index, 3 access (RO, RW), 4 name, 5 value.</summary>
        public static string DriverNamesAndDataRegex => @"(?m)^\s*([xv])\s+(\d+)\s+(RO|RW)\s+(\S+)\s*=\s*([-+]?\d+(?:\.\d+)?(?:[eE][-+]?\d+)?)\s*$";

        /// <summary>Groups: 1 type (r), 2 index, 3 name. Matches no variable line.</summary>
        public static string MotorProfileNamesRegex => @"(?m)^\s*(r)\s+(\d+)\s+(\S+)\s*$";

        // Text commands; {0} = index or memory bank, {1} = value.
        public static string CommandGetVar => "getvar {0}\r\n";
        public static string CommandSetVar => "setvar {0} {1}\r\n";
        public static string CommandGetVarInt => "getvarint {0}\r\n";
        public static string CommandSetVarInt => "setvarint {0} {1}\r\n";
        public static string CommandGetVarIntName => "getvarintname {0}\r\n";
        public static string CommandSaveMotorProfile => "saveprofile {0}\r\n";
        public static string CommandRestoreMotorProfile => "restoreprofile {0}\r\n";
        public static string CommandLoadMotorProfile => "loadprofile {0}\r\n";
        public static string CommandGetAllMotorProfileNames => "profiles\r\n";
        public static string CommandGetAllVarNames => "varnames\r\n";
        public static string CommandGetAllVarIntNames => "varintnames\r\n";
        public static string CommandGetAllVarValues => "vars\r\n";
        public static string CommandGetAllVarIntValues => "varints\r\n";
        public static string CommandStreamData => "stream\r\n";
        public static string CommandBootloader => "bootloader\r\n";

        public static string LogCommandGetVar => "Received command GetVar: ";
        public static string LogCommandSetVar => "Received command SetVar: ";
        public static string LogCommandSetVarInt => "Received command SetVarInt: ";
    }

    /// <summary>Positions in a frame handed to the processor (it starts at the length byte).</summary>
    public static class PldPackageContentConstants
    {
        public const int PositionOfPackageLength = 0;
        public const int PositionOfData = 2;
    }

    public static class PLDCommunicationProtocolConstants
    {
        /// <summary>The two CRC bytes at the end of a frame.</summary>
        public const int CommandOverhead = 2;
    }
}
