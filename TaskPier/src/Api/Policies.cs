/*
 * Holds three policy names as constant strings in one static class.
 */
namespace TaskPier.Api;

internal static class Policies
{
	public const string Read = "TaskPier.Read";
	public const string Change = "TaskPier.Change";
	public const string Servers = "TaskPier.Servers";
}
