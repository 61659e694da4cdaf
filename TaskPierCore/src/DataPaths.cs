namespace TaskPier.Core;

/// <summary>
///	Where the sync data lives, under ProgramData so the engine service and every admin touch the same file
/// </summary>
public static class DataPaths
{
	/// <summary>
	/// Root is settable, and every path below is recomputed from it on each read, so changing Root
	/// moves all of them.
	/// </summary>
	public static string Root { get; set; } = Path.Combine(
		Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
		"Contoso Labs", "TaskPier");

	public static string SettingsFile => Path.Combine(Root, "TaskPier.json");
	public static string Database => Path.Combine(Root, "taskpier.db");
	public static string LicenseFile => Path.Combine(Root, "license.dat");
	public static string LogFolder => Path.Combine(Root, "Log");
}
