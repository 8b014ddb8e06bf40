/// <summary>
/// The project's obfuscated string accessor. Its string table is hidden (not in the repository),
/// so this stand-in returns string.Empty for every id.
/// </summary>
public static class MDKNOLMJIHAOOGKIBPAGIKFJHEMIPPOMFLDL
{
    public static class OBFMIKMJHHLBMPKGNFOFNCICLKNEKPMBHPBE
    {
        public static string DNAHBJHLODABAAGAOBNAGFHGEJPDNLFCAIFG(int id) => string.Empty;
    }
}
