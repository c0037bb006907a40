using System;

namespace FennoNo.RogerClient.Agent.Shared.Operations;

/// <summary>
/// This object is passed when operation started.
/// </summary>
public class OperationStartedEventArgs : EventArgs
{
    public Operation Operation { get; }
    public string Message { get; }
    public OperationStartedEventArgs(Operation operation, string message)
    {
        Operation = operation;
        Message = message;
    }
}
