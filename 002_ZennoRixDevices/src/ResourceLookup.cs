namespace ZennoRix.Devices.ResourceLookup
{
    // The obfuscated string table is hidden (not in the repository): one-line stand-in.
    internal static class StringResources { internal static object DtnUXr34dd(int id) => string.Empty; }
}
