/*
 * Checks ArchiveExtractor by packing a small tree under a fresh temporary root and unpacking it
 * elsewhere. The tests cover round trips, file and directory filters, overwrite modes, an entry
 * whose path climbs out of the target, a non-zip input, and the order of events an
 * ExtractionEvents subscriber sees. The constructor builds the same source tree for each test, and
 * Dispose deletes the whole root, so each test starts with no archive and no target directory.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using ICSharpCode.SharpZipLib.Zip;
using Xunit;

public class ArchiveExtractorTests : IDisposable
{
    /// <summary>
    /// A new GUID per instance; xUnit makes one instance for each test, so tests never share files.
    /// </summary>
    private readonly string root = Path.Combine(Path.GetTempPath(), "security-tests-" + Guid.NewGuid().ToString("N"));
    private readonly string source;
    private readonly string zip;
    private readonly string target;

    public ArchiveExtractorTests()
    {
        this.source = Path.Combine(this.root, "source");
        this.zip = Path.Combine(this.root, "tree.zip");
        this.target = Path.Combine(this.root, "target");
        Directory.CreateDirectory(Path.Combine(this.source, "sub"));
        // Holds no files, so it reaches the archive only when directory entries are written.
        Directory.CreateDirectory(Path.Combine(this.source, "empty"));
        File.WriteAllText(Path.Combine(this.source, "a.txt"), "alpha");
        // Includes 0 and 255, so the byte comparison covers both ends of the byte range.
        File.WriteAllBytes(Path.Combine(this.source, "sub", "b.bin"), new byte[] { 0, 1, 2, 255 });
    }

    public void Dispose()
    {
        // A recursive delete removes the source, the zip and the target together.
        Directory.Delete(this.root, true);
    }

    private string Target(string path)
    {
        return Path.Combine(this.target, path);
    }

    /// <summary>
    /// Runs with and without SetReportEntries: files come through either way, but the empty
    /// directory appears in the target only when it is true.
    /// </summary>
    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void PackedTreeUnpacksElsewhere(bool reportEntries)
    {
        ArchiveExtractor extractor = new ArchiveExtractor();
        extractor.SetReportEntries(reportEntries);

        extractor.CreateArchive(this.zip, this.source, true, null);
        extractor.ExtractArchive(this.zip, this.target, null);

        Assert.Equal("alpha", File.ReadAllText(this.Target("a.txt")));
        Assert.Equal(new byte[] { 0, 1, 2, 255 }, File.ReadAllBytes(this.Target("sub/b.bin")));
        Assert.Equal(reportEntries, Directory.Exists(this.Target("empty")));
    }

    [Fact]
    public void FiltersChooseWhatIsPackedAndUnpacked()
    {
        File.WriteAllText(Path.Combine(this.source, "sub", "c.txt"), "gamma");
        ArchiveExtractor extractor = new ArchiveExtractor();

        // Not recursive, so sub and its files stay out of the archive and no sub directory is
        // extracted.
        extractor.CreateArchive(this.zip, this.source, false, null);
        extractor.ExtractArchive(this.zip, this.target, null);
        Assert.False(Directory.Exists(this.Target("sub")));

        extractor.SetReportEntries(true);
        // Recursive, with file filter \.txt$ and directory filter -empty, where a leading minus
        // marks an exclusion in the SharpZipLib NameFilter syntax. Afterwards c.txt exists, b.bin
        // does not, and empty is not created.
        extractor.CreateArchive(this.zip, this.source, true, @"\.txt$", "-empty");
        extractor.ExtractArchive(this.zip, this.target, null);
        Assert.True(File.Exists(this.Target("sub/c.txt")));
        Assert.False(File.Exists(this.Target("sub/b.bin")));
        Assert.False(Directory.Exists(this.Target("empty")));

        // The target is removed so the next assertion sees only what this extraction writes.
        Directory.Delete(this.target, true);
        // With filters txt and ^sub$, a.txt matches the file filter but is still left out, because
        // its directory does not match; only sub/c.txt is written.
        extractor.ExtractArchive(this.zip, this.target, ArchiveExtractor.OverwriteMode.Always, null, "txt", "^sub$");
        Assert.Equal(new[] { this.Target("sub/c.txt") }, Directory.GetFiles(this.target, "*", SearchOption.AllDirectories));
    }

    [Fact]
    public void OverwriteModesDecideOverExistingFiles()
    {
        ArchiveExtractor extractor = new ArchiveExtractor();
        extractor.CreateArchive(this.zip, this.source, true, null);
        Directory.CreateDirectory(this.target);
        File.WriteAllText(this.Target("a.txt"), "old");
        List<string> asked = new List<string>();

        // Never keeps the existing a.txt, and it still writes sub/b.bin, which was absent.
        extractor.ExtractArchive(this.zip, this.target, ArchiveExtractor.OverwriteMode.Never, null, null, null);
        Assert.Equal("old", File.ReadAllText(this.Target("a.txt")));

        extractor.ExtractArchive(this.zip, this.target, ArchiveExtractor.OverwriteMode.Prompt, delegate(string path)
        {
            asked.Add(path);
            return false;
        }, null, null);
        // sub/b.bin is asked about too, because the Never run above created it.
        Assert.Equal(new[] { this.Target("a.txt"), this.Target("sub/b.bin") }, asked);
        Assert.Equal("old", File.ReadAllText(this.Target("a.txt")));

        // With b.bin deleted, a.txt is the only file that already exists, so the callback that
        // returns true is asked once and b.bin is written without asking.
        File.Delete(this.Target("sub/b.bin"));
        asked.Clear();
        extractor.ExtractArchive(this.zip, this.target, ArchiveExtractor.OverwriteMode.Prompt, delegate(string path)
        {
            asked.Add(path);
            return true;
        }, null, null);
        Assert.Equal(new[] { this.Target("a.txt") }, asked);
        Assert.Equal("alpha", File.ReadAllText(this.Target("a.txt")));
        Assert.True(File.Exists(this.Target("sub/b.bin")));

        Assert.Throws<ArgumentNullException>(() =>
            extractor.ExtractArchive(this.zip, this.target, ArchiveExtractor.OverwriteMode.Prompt, null, null, null));
    }

    [Fact]
    public void EntryOutsideTheDestinationIsSkipped()
    {
        using (ZipOutputStream output = new ZipOutputStream(File.Create(this.zip)))
        {
            // Set to null so the entry name is stored exactly as written, including the leading
            // ../.
            output.NameTransform = null;
            output.PutNextEntry(new ZipEntry("../escaped.txt"));
            output.Write(new byte[] { 1 }, 0, 1);
            output.PutNextEntry(new ZipEntry("inside.txt"));
        }

        // The ../ entry would land in root, beside target, and is not written; the other entry
        // still is.
        new ArchiveExtractor().ExtractArchive(this.zip, this.target, null);

        Assert.True(File.Exists(this.Target("inside.txt")));
        Assert.False(File.Exists(Path.Combine(this.root, "escaped.txt")));
    }

    [Fact]
    public void FileThatIsNotAZipRaisesZipException()
    {
        // Any content that is not a zip archive will do here.
        File.WriteAllText(this.zip, "NO_VALID_LICENSE");

        Assert.Throws<ZipException>(() => new ArchiveExtractor().ExtractArchive(this.zip, this.target, null));
    }

    [Fact]
    public void EventsReachSubscribers()
    {
        ExtractionEvents events = new ExtractionEvents();
        List<string> seen = new List<string>();
        events.EntryStarting += (sender, e) => seen.Add("entry " + e.getPath());
        events.Progress += (sender, e) => seen.Add("progress " + e.getPath());
        events.ErrorOccurred += (sender, e) => seen.Add("error " + e.getMessage() + " " + e.getException().Message);
        events.WarningOccurred += (sender, e) => seen.Add("warning " + e.getMessage() + " " + e.getException().Message);
        ArchiveExtractor extractor = new ArchiveExtractor(events);
        extractor.SetReportEntries(true);

        // Packing only sub gives one file, so the recorded order is one progress for the scanned
        // directory, one entry with the full source path while packing, and one entry with the
        // archive name b.bin while unpacking, followed by the two raised events.
        extractor.CreateArchive(this.zip, Path.Combine(this.source, "sub"), true, null);
        extractor.ExtractArchive(this.zip, this.target, null);
        events.RaiseError("bad", new IOException("disk"));
        events.RaiseWarning("odd", new IOException("slow"));

        Assert.Equal(new[]
        {
            "progress " + Path.Combine(this.source, "sub"),
            "entry " + Path.Combine(this.source, "sub", "b.bin"),
            "entry b.bin",
            "error bad disk",
            "warning odd slow"
        }, seen);
    }
}
