using ICSharpCode.SharpZipLib.Core;

/// <summary>
/// The package's name filter: regular expressions separated by ';', a leading '-' excluding. A null
/// or empty filter allows every path.
/// </summary>
internal sealed class PathFilter : NameFilter
{
    public PathFilter(string filter) : base(filter)
    {
    }

    public bool AllowPath(string path)
    {
        return this.IsMatch(path);
    }
}
