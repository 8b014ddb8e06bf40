namespace FlashStatus
{
    /// <summary>
    /// Outcome of one bootloader exchange; NONE is success. Ok is the device's success word in v2
    /// replies; Mismatch and WrongBlock both mean a reply to another frame type.
    /// </summary>
    public enum FlashStatus
    {
        NONE = 0,
        Ok = NONE,
        Mismatch = 1,
        WrongBlock = Mismatch,
        WrongDevice = 2,
        IN_PROGRESS = 3,
        WRONG_DATA = 4,
        EXCEPTION = 5,
        UNKNOW = 6
    }
}
