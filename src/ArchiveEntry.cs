using ICSharpCode.SharpZipLib.Zip;

/// <summary>
/// One entry of a zip archive: the package's zip entry under the names that the archive code uses.
/// </summary>
internal sealed class ArchiveEntry : ZipEntry
{
    public ArchiveEntry(string path) : base(path)
    {
    }

    public ArchiveEntry(ZipEntry entry) : base(entry)
    {
    }

    public string getPath()
    {
        return this.Name;
    }

    public bool isDirectory()
    {
        return this.IsDirectory;
    }

    public bool isFile()
    {
        return this.IsFile;
    }

    public System.DateTime getLastWriteTime()
    {
        return this.DateTime;
    }
}
