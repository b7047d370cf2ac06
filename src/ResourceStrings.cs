// Stand-in for the original build's hidden string table. The strings themselves are not part of
// this source and are not decoded here: GetString answers with the number it is given, as text.
internal static class ResourceStrings
{
    public static string GetString(int id) => id.ToString(System.Globalization.CultureInfo.InvariantCulture);
}
