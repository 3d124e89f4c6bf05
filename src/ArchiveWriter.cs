using System.IO;
using ICSharpCode.SharpZipLib.Zip;

/// <summary>
/// Writes a zip archive: each segment is an entry, and the bytes written belong to the latest one.
/// </summary>
internal sealed class ArchiveWriter : ZipOutputStream
{
    public ArchiveWriter(Stream stream) : base(stream)
    {
    }

    public void AddSegment(ArchiveEntry entry)
    {
        this.PutNextEntry(entry);
    }
}
