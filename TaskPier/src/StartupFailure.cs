namespace TaskPier;

/// <summary>Reports a failure that happens before the log exists, where a person sees it.</summary>
internal static class StartupFailure
{
    public static void Report(string text) => Console.Error.WriteLine($"TaskPier cannot start: {text}");
}
