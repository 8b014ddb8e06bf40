using System.Text.RegularExpressions;

namespace ZennoRix.Tools
{
    // A firmware version packed as major << 24 | minor << 16 | build (16 bits), shown "major.minor.build".
    public class FlashVer
    {
        static readonly Regex DottedVersion = new Regex(@"(\d+)\.(\d+)(?:\.(\d+))?");

        public uint VerInt { get; private set; }

        public string VerStr
        {
            get { return (VerInt >> 24) + "." + ((VerInt >> 16) & 0xFF) + "." + (VerInt & 0xFFFF); }
        }

        public FlashVer(uint a_ver)
        {
            VerInt = a_ver;
        }

        // Never throws: a text without a dotted version gives VerInt 0.
        public FlashVer(string a_text)
        {
            Match m = DottedVersion.Match(a_text ?? string.Empty);
            if (!m.Success)
                return;
            uint major, minor, build = 0;
            if (!uint.TryParse(m.Groups[1].Value, out major) || !uint.TryParse(m.Groups[2].Value, out minor)
                || (m.Groups[3].Success && !uint.TryParse(m.Groups[3].Value, out build)))
                return;
            VerInt = (major & 0xFF) << 24 | (minor & 0xFF) << 16 | (build & 0xFFFF);
        }

        // Finds a dotted version anywhere in free text; VerInt is 0 when there is none.
        public static FlashVer Find(string a_anyText)
        {
            return new FlashVer(a_anyText);
        }
    }
}
