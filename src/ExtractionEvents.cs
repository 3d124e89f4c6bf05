/*
 * Holds optional handler delegates and raises them. Each Raise method does nothing when its
 * delegate is null; otherwise it builds the matching argument object and invokes the delegate with
 * this instance as sender.
 */
using System;

internal sealed class ExtractionEvents
{
    /// <summary>
    /// These are public fields, so callers assign or combine handlers on them directly.
    /// </summary>
    public ProgressEventHandler Progress;
    public EntryEventHandler EntryStarting;
    public ErrorEventHandler ErrorOccurred;
    public WarningEventHandler WarningOccurred;
    public void RaiseError(string message, Exception exception)
    {
        if (this.ErrorOccurred != null)
        {
            ErrorEventArgs args = new ErrorEventArgs(message, exception);
            this.ErrorOccurred.Invoke(this, args);
        }
    }
    /// <summary>
    /// Warnings reuse ErrorEventArgs, so their handlers get the same message and exception data as
    /// error handlers.
    /// </summary>
    public void RaiseWarning(string message, Exception exception)
    {
        if (this.WarningOccurred != null)
        {
            ErrorEventArgs args = new ErrorEventArgs(message, exception);
            this.WarningOccurred.Invoke(this, args);
        }
    }
    public void RaiseEntryStarting(string path)
    {
        if (this.EntryStarting != null)
        {
            EntryEventArgs args = new EntryEventArgs(path);
            this.EntryStarting.Invoke(this, args);
        }
    }
    public void RaiseProgress(string path, bool isCompleted)
    {
        if (this.Progress != null)
        {
            ProgressEventArgs args = new ProgressEventArgs(path, isCompleted);
            this.Progress.Invoke(this, args);
        }
    }
}
