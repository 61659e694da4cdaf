namespace TaskPier_UI;

/// <summary>The result of a call to the service: the value, or the error text when the call failed.</summary>
internal sealed record ApiResult<T>(T? Value, string? Error)
{
    /// <summary>
    /// Success is defined by a null error alone; a null value can still be Ok.
    /// </summary>
    public bool Ok => Error == null;
}
