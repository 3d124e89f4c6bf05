using System.IO;
using ICSharpCode.SharpZipLib.Zip;

/// <summary>
/// Reads a zip archive entry by entry; Read returns the data of the current entry.
/// </summary>
internal sealed class ArchiveReader : ZipInputStream
{
    public ArchiveReader(Stream stream) : base(stream)
    {
    }

    /// <summary>
    /// Returns the next entry, or null at the end of the archive.
    /// </summary>
    public ArchiveEntry RestoreSegmentList()
    {
        ZipEntry entry = this.GetNextEntry();
        return entry == null ? null : new ArchiveEntry(entry);
    }

    /// <summary>
    /// Sets the password of the encrypted entries.
    /// </summary>
    public void RestoreContents(string key)
    {
        this.Password = key;
    }
}
