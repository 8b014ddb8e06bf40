using ZennoRix.Tools;

namespace ZennoRix.Flashers {
    /// <summary>
    /// Result of a version query, holding the firmware version reported by the device.
    /// </summary>
    public class ResultVersion {
        public FlashVer version;
    } // class ResultVersion
} // namespace Flashers
