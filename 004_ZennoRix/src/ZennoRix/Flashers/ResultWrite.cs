using ZennoRix.Communication;
using ZennoRix.Tools;

namespace ZennoRix.Flashers {
    /// <summary>
    /// Result of one write step; next_offset is where the following write begins.
    /// </summary>
    public class ResultWrite {
        public uint next_offset;
    } // class ResultWrite
} // namespace Flashers
