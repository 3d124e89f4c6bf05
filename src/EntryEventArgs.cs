using System;

/// <summary>
/// A notification about one path.
/// </summary>
internal class EntryEventArgs : EventArgs
{
    private string path;

    public EntryEventArgs(string path)
    {
        this.path = path;
    }

    public string getPath()
    {
        return this.path;
    }
}
