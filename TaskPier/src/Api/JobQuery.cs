using Microsoft.AspNetCore.Authorization;
using TaskPier.Core.Plans;
using TaskPier.Core.Storage;
using TaskPier.Shared;

namespace TaskPier.Api;

/// <summary>Turns the service's stored state into the answers the API returns.</summary>
internal static class JobQuery
{
	// Shown in place of action arguments to callers who may not see them: only local administrators
	// and members of the "TaskPier Admins" group get the full arguments.
	public const string ArgumentsHidden = "(arguments hidden: they are shown to local administrators and members of \"TaskPier Admins\")";

	/// <summary>Filters and orders the stored jobs for the API. Jobs that are not being checked keep
	/// their last known reading but are labelled stale.</summary>
	/// <param name="plan">
	/// The established servers doing the checking. A job whose source is not among them is still
	/// listed (its last known state, still worth seeing) but is marked as one nobody checks.
	/// </param>
	/// <param name="fullDetail">
	/// True shows actions with their arguments. False shows only the action programs, with the
	/// arguments hidden.
	/// </param>
	public static List<JobView> Views(
		IEnumerable<StoredJob> jobs,
		IEnumerable<JobOverride> overrides, bool problemsOnly, string? server,
		string? source, string? text, bool fullDetail = true, bool checking = true,
		PlanCoverage? plan = null)
	{
		// Several overrides for one job collapse to the last one given, so later entries win.
		var ov = overrides.GroupBy(o => o.JobKey, StringComparer.Ordinal)
			.ToDictionary(g => g.Key, g => g.Last(), StringComparer.Ordinal);
		// An unknown or empty source name parses to null, which applies no source filter rather
		// than matching nothing.
		var src = Enum.TryParse<JobSource>(source, ignoreCase: true, out var parsed) ? (JobSource?)parsed : null;
		// Every word must match some field, so "backup nightly" keeps only jobs containing both
		// words in any order.
		var words = (text ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
		var notChecked = plan?.NotCheckedReason;

		// Without a not-checked reason no job is flagged, even when the plan does not cover its
		// source.
		bool NotChecked(StoredJob j) => notChecked is not null && !plan!.IsChecked(j.Job.SourceKey);

		// Jobs that are not being checked keep their last known state but are shown as stale.
		// Attention first, then stale, then the rest, each group ordered by server, source and
		// name ignoring case.
		return jobs.Select(j => checking && !NotChecked(j) || j.Status == JobStatus.Disabled ? j : AsStale(j))
			.Where(j => !problemsOnly || j.Problems.Count > 0 || j.Status is JobStatus.Problem or JobStatus.Stale)
			.Where(j => string.IsNullOrWhiteSpace(server) || string.Equals(j.Job.Server, server.Trim(), StringComparison.OrdinalIgnoreCase))
			.Where(j => src is null || j.Job.Source == src)
			.Where(j => words.All(w => Matches(j.Job, w, fullDetail)))
			.Select(j => new JobView
			{
				Job = fullDetail ? j.Job : WithoutArguments(j.Job), Status = j.Status, Problems = j.Problems,
				LastSeenUtc = j.LastSeenUtc, Override = ov.GetValueOrDefault(j.Job.Key),
				NotChecked = NotChecked(j) ? notChecked : null,
			})
			.OrderBy(v => v.Status == JobStatus.Problem ? 0 : v.Status == JobStatus.Stale ? 1 : 2)
			.ThenBy(v => v.Job.Server, StringComparer.OrdinalIgnoreCase)
			.ThenBy(v => v.Job.SourceName, StringComparer.OrdinalIgnoreCase)
			.ThenBy(v => v.Job.Name, StringComparer.OrdinalIgnoreCase).ToList();
	}

	// A result the service is no longer sure of is shown as it is: stale, last known reading attached.
	private static StoredJob AsStale(StoredJob j) =>
		new() { Job = j.Job, Status = JobStatus.Stale, Problems = j.Problems, LastSeenUtc = j.LastSeenUtc, Tracking = j.Tracking };

	public static JobSnapshot WithoutArguments(JobSnapshot job)
	{
		// With nothing to hide the snapshot is returned as it is, without a copy.
		if (job.Actions is null && job.ActionPrograms is null)
			return job;

		// The clone keeps the stored snapshot intact while the copy's actions are replaced.
		var safe = TaskPierJson.Clone(job);
		// With no known program the caller sees only the notice, never an empty program name.
		safe.Actions = string.IsNullOrWhiteSpace(job.ActionPrograms)
			? ArgumentsHidden
			: $"{job.ActionPrograms} {ArgumentsHidden}";
		return safe;
	}

	/// <summary>
	/// Without full detail only the programs are searched, so a word found only in hidden arguments
	/// cannot reveal them through the filter.
	/// </summary>
	private static bool Matches(JobSnapshot j, string word, bool fullDetail)
		=> Has(j.Name, word) || Has(j.JobId, word) || Has(j.Folder, word)
		   || Has(j.Server, word) || Has(j.Instance, word) || Has(j.LastResultText, word)
		   || Has(j.LastMessage, word) || Has(j.RunAs, word)
		   || (fullDetail ? Has(j.Actions, word) : Has(j.ActionPrograms, word));
	private static bool Has(string? s, string word) => s is not null && s.Contains(word, StringComparison.OrdinalIgnoreCase);

	/// <summary>
	/// The "is TaskPier actually watching anything" summary. Problems = attention jobs + sources
	/// that stopped answering: the two things that must never go un-noticed.
	/// </summary>
	/// <param name="plan">Reported as-is.</param>
	public static ServiceSummary Summary(
		IReadOnlyList<StoredJob> jobs, IReadOnlyList<SourceStatus> sources,
		bool allowed, string? note, DateTime? lastPoll, DateTime? nextPoll, bool polling, string version,
		IEnumerable<string>? problems = null, ServerPlanInfo? plan = null, PlanCoverage? coverage = null)
	{
		// Against a plan only the established servers are this service's job to judge.
		var checkedJobs = coverage is null ? jobs : jobs.Where(j => coverage.IsChecked(j.Job.SourceKey)).ToList();
		// The job count covers every stored job, while problem and running counts cover only
		// checked ones; every down source counts as a problem.
		return new ServiceSummary
		{
			MonitoringAllowed = allowed,
			MonitoringNote = allowed ? null : note,
			LastPollUtc = lastPoll, NextPollUtc = nextPoll, PollRunning = polling,
			JobCount = jobs.Count,
			ProblemCount = checkedJobs.Count(j => j.Status == JobStatus.Problem)
				+ sources.Count(s => s.Down),
			RunningCount = checkedJobs.Count(j => j.Job.IsRunning),
			SourcesDown = sources.Count(s => s.Down),
			ServiceVersion = version, Machine = Environment.MachineName,
			Problems = (problems ?? []).Where(p => !string.IsNullOrWhiteSpace(p)).ToList(),
			Plan = plan,
		};
	}
}
