/// <summary>
/// Entry event arguments that carry a path and a flag for whether that step finished.
/// </summary>
internal sealed class ProgressEventArgs : EntryEventArgs
{
    private bool isCompleted;

    public ProgressEventArgs(string path, bool isCompleted) : base(path)
    {
        this.isCompleted = isCompleted;
    }

    public bool IsCompleted()
    {
        return this.isCompleted;
    }
}
