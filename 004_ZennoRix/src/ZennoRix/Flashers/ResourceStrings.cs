namespace ZennoRix.Flashers
{
    // The table behind this accessor is hidden (not in the repository): every id gives an empty text.
    internal static class ResourceStrings
    {
        internal static string Bmv0TAw8Sy(int id) { return string.Empty; }
    }
}
