/*
 * Builds zip archives from a directory tree and extracts them back to disk, keeping the open
 * SharpZipLib stream in a field for the length of one call. CreateArchive opens the output stream
 * and lets a DirectoryScanner walk the source; its FileFound and DirectoryFound callbacks add
 * entries to that stream until the stream is closed. ExtractArchive stores the overwrite settings,
 * filters and destination in fields, then reads entries one by one and passes each match to
 * extractEntry. extractEntry resolves and checks the target path, and extractFileEntry then copies
 * the bytes. Both paths share one lazily allocated copy buffer and an optional ExtractionEvents
 * tracker, so one instance should run one operation at a time.
 */
using System;
using System.IO;
using ICSharpCode.SharpZipLib.Core;
using ICSharpCode.SharpZipLib.Zip;

internal sealed class ArchiveExtractor
{
    /// <summary>
    /// Copy buffer shared by archiving and extraction; it is allocated at 4096 bytes on first use
    /// and then reused.
    /// </summary>
    private byte[] buffer;
    /// <summary>
    /// Open only during CreateArchive; OnFileFound and the directory callback write into it.
    /// </summary>
    private ZipOutputStream outputStream;
    /// <summary>
    /// Open only during ExtractArchive; extractFileEntry reads the current entry's data from it.
    /// </summary>
    private ZipInputStream inputStream;
    private string password;
    /// <summary>
    /// May be null or empty, in which case targets resolve against the current directory.
    /// </summary>
    private string destinationDirectory;
    private string sourceDirectory;
    private NameFilter fileFilter;
    private NameFilter directoryFilter;
    private OverwriteMode overwriteMode;
    private OverwriteConfirmation confirmToWrite;
    private bool preserveTimestamps;
    /// <summary>
    /// Directories are added while archiving, and directory entries get their own folder while
    /// extracting, only when this is true.
    /// </summary>
    private bool reportEntries;
    /// <summary>
    /// Null when no events are wanted; every raise is guarded by a null check.
    /// </summary>
    private ExtractionEvents tracker;
    /// <summary>
    /// Maps disk paths to entry names; it is replaced at the start of each CreateArchive.
    /// </summary>
    private ZipNameTransform options;

    public ArchiveExtractor()
    {
        this.tracker = null;
    }

    public ArchiveExtractor(ExtractionEvents tracker)
    {
        this.tracker = tracker;
    }

    public bool GetReportEntries()
    {
        return this.reportEntries;
    }

    public void SetReportEntries(bool reportEntries)
    {
        this.reportEntries = reportEntries;
    }
  
    public void CreateArchive(string bundleFilePath, string sourceDirectory, bool recursive, string fileFilter,
        string directoryFilter)
    {
        // Rooting the transform at the source directory stores names relative to it, so
        // sourceDirectory/a/b.txt becomes a/b.txt.
        this.SetOptions(new ZipNameTransform(sourceDirectory));
        this.sourceDirectory = sourceDirectory;
        // File.Create truncates any existing archive at this path.
        this.outputStream = new ZipOutputStream(File.Create(bundleFilePath));

        try
        {
            DirectoryScanner scanner = new DirectoryScanner(fileFilter, directoryFilter);
            scanner.FileFound += this.OnFileFound;

            // Checked once before the scan, so directory entries are added only if reporting was
            // on before the call.
            if (this.GetReportEntries())
            {
                scanner.DirectoryFound += delegate(object sender, ProgressEventArgs e)
                {
                    if (!e.IsCompleted() && this.reportEntries)
                    {
                        if (this.tracker != null)
                        {
                            this.tracker.RaiseProgress(e.getPath(), e.IsCompleted());
                        }

                        // Skips the scan root, so only its subdirectories get directory entries.
                        if (e.getPath() != this.sourceDirectory)
                        {
                            this.outputStream.PutNextEntry(new ZipEntry(this.options.TransformDirectory(e.getPath())));
                        }
                    }
                };
            }

            // The scan drives every write synchronously through the callbacks, so the stream must
            // stay open until it returns.
            scanner.Scan(sourceDirectory, recursive);
        }
        finally
        {
            // Runs even if the scan throws, so a partial archive can be left on disk.
            this.outputStream.Close();
        }
    }
    public void CreateArchive(string bundleFilePath, string sourceDirectory, bool recursive, string fileFilter)
    {
        this.CreateArchive(bundleFilePath, sourceDirectory, recursive, fileFilter, null);
    }

    public void ExtractArchive(string bundleFilePath, string destinationDirectory, string fileFilter)
    {
        // Overwrites existing files without asking and applies no directory filter.
        this.ExtractArchive(bundleFilePath, destinationDirectory, OverwriteMode.Always, null, fileFilter, null);
    }

    public void ExtractArchive(string bundleFilePath, string destinationDirectory, OverwriteMode overwriteMode,
        OverwriteConfirmation confirmToWrite, string fileFilter, string directoryFilter)
    {
        // This check runs before the archive is opened, so nothing is read or written when it
        // fails.
        if (overwriteMode == OverwriteMode.Prompt && confirmToWrite == null)
        {
            throw new ArgumentNullException(ResourceStrings.GetString(-1181007930));
        }
        this.overwriteMode = overwriteMode;
        this.confirmToWrite = confirmToWrite;
        this.destinationDirectory = destinationDirectory;
        this.fileFilter = new NameFilter(fileFilter);
        this.directoryFilter = new NameFilter(directoryFilter);

        this.inputStream = new ZipInputStream(File.OpenRead(bundleFilePath));

        try
        {
            if (this.password != null)
                this.inputStream.Password = this.password;

            ZipEntry fileInformation;
            // GetNextEntry returns null after the last entry, which ends the loop.
            while ((fileInformation = this.inputStream.GetNextEntry()) != null)
            {
                // Both filters must pass; for the entry docs/x.txt, the directory filter sees docs
                // and the file filter sees docs/x.txt.
                if (this.directoryFilter.IsMatch(Path.GetDirectoryName(fileInformation.Name)) &&
                    this.fileFilter.IsMatch(fileInformation.Name))
                {
                    this.extractEntry(fileInformation);
                }
            }
        }
        finally
        {
            this.inputStream.Close();
        }
    }

    /// <summary>
    /// The entry header must be written before ReadWriteFile streams the file's content into it.
    /// </summary>
    private void OnFileFound(object sender, EntryEventArgs e)
    {
        if (this.tracker != null)
            this.tracker.RaiseEntryStarting(e.getPath());

        this.outputStream.PutNextEntry(new ZipEntry(this.options.TransformFile(e.getPath())));

        this.ReadWriteFile(e.getPath());
    }

    private void ReadWriteFile(string readLocationPath)
    {
        if (this.buffer == null)
        {
            this.buffer = new byte[4096];
        }

        FileStream readStream = File.OpenRead(readLocationPath);
        try
        {
            int bytesRead;
            do
            {
                bytesRead = readStream.Read(this.buffer, 0, this.buffer.Length);
                this.outputStream.Write(this.buffer, 0, bytesRead);
            } while (bytesRead > 0);
        }
        finally
        {
            readStream.Close();
        }
    }

    /// <summary>
    /// Only Prompt mode consults the callback, and only when the target already exists. Never mode
    /// leaves an existing target alone. New files are always written.
    /// </summary>
    private void extractFileEntry(ZipEntry writableElement, string writePath)
    {
        // Always mode never changes this default.
        bool isWritable = true;

        if (this.overwriteMode == OverwriteMode.Prompt)
        {
            if (this.confirmToWrite != null && File.Exists(writePath))
            {
                isWritable = this.confirmToWrite.Invoke(writePath);
            }
        }
        else if (this.overwriteMode == OverwriteMode.Never)
        {
            isWritable = !File.Exists(writePath);
        }

        if (isWritable)
        {
            if (this.tracker != null)
                this.tracker.RaiseEntryStarting(writableElement.Name);

            FileStream writeStream = File.Create(writePath);

            try
            {
                if (this.buffer == null)
                {
                    this.buffer = new byte[4096];
                }
                int bytesRead;
                do
                {
                    // Read returns 0 at the end of the current entry's data, not at the end of the
                    // archive.
                    bytesRead = this.inputStream.Read(this.buffer, 0, this.buffer.Length);
                    writeStream.Write(this.buffer, 0, bytesRead);
                } while (bytesRead > 0);
            }
            finally
            {
                writeStream.Close();
            }

            // Set after the stream is closed, so the final write does not replace the restored
            // time.
            if (this.preserveTimestamps)
            {
                File.SetLastWriteTime(writePath, writableElement.DateTime);
            }
        }

    }

    /// <summary>
    /// With root /out, the paths /out and /out/a.txt pass, while /outside/a.txt fails because the
    /// prefix tested is /out/ including the separator.
    /// </summary>
    private bool isInsideDestination(string fullPath)
    {
        string root = Path.GetFullPath(string.IsNullOrEmpty(this.destinationDirectory)
            ? Directory.GetCurrentDirectory()
            : this.destinationDirectory);
        // Case is ignored only where the separator is a backslash, as on Windows.
        StringComparison comparison = Path.DirectorySeparatorChar == '\\'
            ? StringComparison.OrdinalIgnoreCase
            : StringComparison.Ordinal;
        string trimmedRoot = root.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        if (string.Equals(fullPath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar), trimmedRoot, comparison))
        {
            return true;
        }
        return fullPath.StartsWith(trimmedRoot + Path.DirectorySeparatorChar, comparison);
    }

    private bool isValidPath(string path)
    {
        return path != null && path.Length > 0 && path.IndexOfAny(Path.InvalidPathChars) < 0;
    }

    private void extractEntry(ZipEntry fileInformation)
    {
        // Any failed check clears restorePath, and the entry is then skipped silently.
        bool restorePath = this.isValidPath(fileInformation.Name);

        string destinationDirectory = null;
        string destinationPath = null;

        if (restorePath)
        {
            string formattedString;
            string formattedRelativePath;

            if (Path.IsPathRooted(fileInformation.Name))
            {
                formattedString = Path.GetPathRoot(fileInformation.Name);
                formattedString = fileInformation.Name.Substring(formattedString.Length);
                formattedRelativePath = Path.Combine(Path.GetDirectoryName(formattedString), Path.GetFileName(fileInformation.Name));
            }
            else
            {
                formattedRelativePath = fileInformation.Name;
            }

            // Path.Combine rejects null, so a missing destination becomes empty and the path stays
            // relative to the current directory.
            destinationPath = Path.Combine(this.destinationDirectory ?? string.Empty, formattedRelativePath);
            // GetFullPath resolves .. segments, so a name like ../x.txt ends up outside the
            // destination and fails the check below.
            string fullDestinationPath = Path.GetFullPath(destinationPath);
            destinationDirectory = Path.GetDirectoryName(fullDestinationPath);

            restorePath = restorePath && formattedRelativePath.Length > 0 &&
                          this.isInsideDestination(fullDestinationPath);
        }

        if (restorePath && !Directory.Exists(destinationDirectory))
        {
            // A directory entry's name ends in a separator, so this folder is the directory
            // itself; it is created only when entry reporting is on.
            if (!fileInformation.IsDirectory || this.GetReportEntries())
            {
                try
                {
                    Directory.CreateDirectory(destinationDirectory);
                }
                catch
                {
                    // A folder that cannot be created skips this entry instead of aborting the
                    // whole extraction.
                    restorePath = false;
                }
            }
        }

        if (restorePath && fileInformation.IsFile)
        {
            this.extractFileEntry(fileInformation, destinationPath);
        }
    }

    public ZipNameTransform GetOptions()
    {
        return this.options;
    }

    public void SetOptions(ZipNameTransform options)
    {
        // Null falls back to a default transform, so options is never null after this call.
        if (options == null)
        {
            this.options = new ZipNameTransform();
        }
        else
        {
            this.options = options;
        }
    }

    public enum OverwriteMode
    {
        Prompt,
        Never,
        Always
    }

    /// <summary>
    /// Receives the existing target path and returns true to overwrite it.
    /// </summary>
    public delegate bool OverwriteConfirmation(string destinationFilePath);
}
