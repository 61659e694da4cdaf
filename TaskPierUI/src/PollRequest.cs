namespace TaskPier_UI;

/// <summary>The body of "Check now" (POST /api/poll); the request itself is the message.</summary>
internal sealed class PollRequest
{
}
