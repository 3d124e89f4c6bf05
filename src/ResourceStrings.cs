using System.Globalization;

/// <summary>
/// Stands in for the code's hidden string table and decodes nothing: each id comes back as its own
/// decimal text.
/// </summary>
internal static class ResourceStrings
{
    internal static string GetString(int id)
    {
        return id.ToString(CultureInfo.InvariantCulture);
    }
}
