using System;

/// <summary>
/// An error or warning: its message and the exception that caused it.
/// </summary>
internal sealed class ErrorEventArgs : EventArgs
{
    private string message;
    private Exception exception;

    public ErrorEventArgs(string message, Exception exception)
    {
        this.message = message;
        this.exception = exception;
    }

    public string getMessage()
    {
        return this.message;
    }

    public Exception getException()
    {
        return this.exception;
    }
}
