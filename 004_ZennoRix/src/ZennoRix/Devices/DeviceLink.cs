namespace ZennoRix.Devices
{
    /// <summary>
    /// Frame builder and parser of one bootloader protocol. ParseResponse returns null (OK),
    /// ResultWrite (OK and the next offset), ResultVersion, or a FlashStatus.FlashStatus value (resend);
    /// it throws FlasherException on a hard failure.
    /// </summary>
    internal interface DeviceLink
    {
        byte[] BuildStatusFrame(DevDescr d);
        byte[] BuildWriteFrame(DevDescr d);
        byte[] BuildPayloadFrame(DevDescr d, byte[] image, uint flashAddr, int len, bool last);
        object ParseResponse(DevDescr d, BlockType requested, byte[] reply);
    }

    /// <summary>
    /// Frame type of the bootloader protocols (v3: byte 6 of a request, byte 5 of a reply; v2: the
    /// first word). Read is what DiscoveryUART's bootloader probe sends (0 in byte 6). The payload
    /// frames of the flashing (PROGRESS) are Data.
    /// </summary>
    public enum BlockType : byte
    {
        Read = 0,
        Init = 1,
        Data = 2,
        Write = 3,
        Status = 4,
        Erase = 5,
        PROGRESS = Data
    }
}
