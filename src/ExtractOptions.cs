using ICSharpCode.SharpZipLib.Zip;

/// <summary>
/// Turns file and directory paths into entry names: the directory's prefix removed when asked, no
/// root or drive, '/' separators.
/// </summary>
internal sealed class ExtractOptions : ZipNameTransform
{
    public ExtractOptions()
    {
    }

    public ExtractOptions(bool trimDirectory, string directory) : base(trimDirectory ? directory : null)
    {
    }

    public string parse(string path)
    {
        return this.TransformFile(path);
    }

    public string parseDirectory(string path)
    {
        return this.TransformDirectory(path);
    }
}
