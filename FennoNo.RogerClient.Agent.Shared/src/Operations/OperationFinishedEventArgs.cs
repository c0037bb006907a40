using System;

namespace FennoNo.RogerClient.Agent.Shared.Operations;

/// <summary>
/// This object is passed when operation finished with success or fail.
/// </summary>
public class OperationFinishedEventArgs : EventArgs
{
    public Operation Operation { get; }
    public bool Success { get; }
    public string Message { get; }
    public OperationFinishedEventArgs(Operation operation, bool success, string message)
    {
        Operation = operation;
        Success = success;
        Message = message;
    }
}
