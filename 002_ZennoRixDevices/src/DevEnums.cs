namespace ZennoRix.Devices
{
    /// <summary>
    /// Device types; each value is the type byte the device reports (0: no device answered).
    /// Grouped by family, 255 for a device the software does not support.
    /// </summary>
    public enum DevTypes
    {
        Unknown = 0,
        Pendant = 1,
        TH1 = 16, THC_THC1 = 17, THC_THC2 = 18, THC_THC3 = 19,
        GC1 = 24,
        PLCM4x = 32, PLCMLPT = 33, PLCMLPT2 = 34, PLCME1 = 35, PLCME1b = 36, PLCME3 = 37, PLC230 = 38,
        PLCME4 = 39, PLCME5 = 40, PX1 = 41,
        PLX1 = 48,
        PLD880_G2 = 64, PLDS880 = 65, PLD545_G4 = 66, PLD8220_G3 = 67, PLS15220 = 68, PLDS880_L4 = 69,
        PLD1090S = 70, PLDB2080 = 71, PLDB2080S = 72,
        PLCS_L = 80,
        PLC002 = 96, PLC001 = 97,
        HOUR_METER = 112, PLR2 = 113,
        UnsupportedDevice = 255
    }

    /// <summary>Any (0) matches every family.</summary>
    public enum DevFamily { Any = 0, Unknown, Pendant, THC, Gordeo, PLCM, PLD, PLCS, PLC002, PLC001, PLR3 }

    public enum DevMediaType { Unknown = 0, FTDI, USB, UART, Ethernet, IP = Ethernet, PLD_Camera }

    public enum RequestError { Ok = 0, Busy, ReadWrite, ExceptionThrown }

    /// <summary>
    /// Binary discovery commands at 921600; the codes are those of the drive protocol
    /// (PLDCommands CMD_GET_VERSION, CMD_GET_SERIAL, CMD_BOOTLOADER), Ping the next free code.
    /// </summary>
    public enum BootloaderCommand : byte { GetVersion = 14, GetDeviceInfo = 15, EnterBootloader = 16, Ping = 17 }

    /// <summary>ConfigurationChanged is the default: DiscoveryUartV2 acts only on it.</summary>
    public enum EventType { ConfigurationChanged = 0, Insertion, Removal }
}
