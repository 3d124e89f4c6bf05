using System.IO;
using ICSharpCode.SharpZipLib.Core;

/// <summary>
/// Walks a directory tree. Each directory is reported before its content and again, completed,
/// after it; each file that the file filter allows is reported in between.
/// </summary>
internal sealed class DirectoryScanner
{
    private NameFilter fileFilter;
    private NameFilter directoryFilter;

    public event EntryEventHandler FileFound;
    public event ProgressEventHandler DirectoryFound;

    public DirectoryScanner(string fileFilter, string directoryFilter)
    {
        this.fileFilter = new NameFilter(fileFilter);
        this.directoryFilter = new NameFilter(directoryFilter);
    }

    /// <summary>
    /// Subdirectories are entered only when recursive, and only those that the directory filter
    /// allows.
    /// </summary>
    public void Scan(string directory, bool recursive)
    {
        this.OnDirectoryFound(directory, false);
        foreach (string file in Directory.GetFiles(directory))
        {
            if (this.FileFound != null && this.fileFilter.IsMatch(file))
            {
                this.FileFound.Invoke(this, new EntryEventArgs(file));
            }
        }
        if (recursive)
        {
            foreach (string subdirectory in Directory.GetDirectories(directory))
            {
                if (this.directoryFilter.IsMatch(subdirectory))
                {
                    this.Scan(subdirectory, true);
                }
            }
        }
        this.OnDirectoryFound(directory, true);
    }

    private void OnDirectoryFound(string directory, bool isCompleted)
    {
        if (this.DirectoryFound != null)
        {
            this.DirectoryFound.Invoke(this, new ProgressEventArgs(directory, isCompleted));
        }
    }
}
