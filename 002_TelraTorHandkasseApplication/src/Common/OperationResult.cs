namespace TelraTor.Handkasse.Application.Common;

/// <summary>
/// Outcome of an operation: either a value or an error message for the user, never both.
/// </summary>
public sealed class OperationResult<T>
{
    private OperationResult(bool succeeded, T? value, string? error)
    {
        Succeeded = succeeded;
        Value = value;
        Error = error;
    }

    public bool Succeeded { get; }

    public T? Value { get; }

    public string? Error { get; }

    public static OperationResult<T> Success(T value) => new(true, value, null);

    public static OperationResult<T> Failure(string error) => new(false, default, error);
}
