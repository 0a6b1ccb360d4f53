namespace SolroTix.Server.Infrastructure;

public static class Text
{
    // Cuts a name a person typed down to what the database keeps.
    public static string Trunc(this string s, int max) => s.Length <= max ? s : s[..max];
}
