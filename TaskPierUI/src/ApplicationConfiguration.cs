namespace TaskPier_UI;

/// <summary>The start-up settings a source generator writes on newer .NET; on net48 the plain setup.</summary>
internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}
