/*
 * Drives the alert decider through poll cycles for one subject. Each cycle decides against the
 * states the previous cycle committed, then commits with a chosen delivered flag. The subject's
 * state is followed from a first problem through quiet polls and a reminder to recovery. An
 * undelivered problem is shown to be repeated and to end without a recovery message.
 */
using TaskPier.Core.Alerting;
using TaskPier.Shared;
using Xunit;

namespace TaskPier.Core.Tests;

public class AlertDeciderTests
{
    static readonly DateTime T0 = new(2026, 12, 13, 8, 0, 0, DateTimeKind.Utc);

    static AlertSubject Subject(bool bad) => new()
    {
        Key = "srv1|ts|\\backup", Server = "srv1", SourceName = "Task Scheduler", Name = "Backup",
        Problems = bad ? [new JobProblem(ProblemKind.Failed, "exit 1")] : [],
    };

    /// <summary>One cycle: decide, then commit as delivered or not.</summary>
    static (AlertDecision decision, Dictionary<string, AlertSubjectState> states) Cycle(
        Dictionary<string, AlertSubjectState> states, bool bad, DateTime now, bool delivered, AlertSettings? settings = null)
    {
        // ReminderHours defaults to 4 here. With the first send at T0, a reminder falls due at T0
        // plus 4 hours, so the poll at plus 1 hour stays quiet.
        var decision = AlertDecider.Decide(states, [Subject(bad)], settings ?? new AlertSettings { ReminderHours = 4 }, now);
        var next = AlertDecider.Commit(decision, delivered, now).ToDictionary(s => s.SubjectKey);
        return (decision, next);
    }

    [Fact]
    public void A_problem_is_sent_once_reminded_after_the_interval_and_recovered()
    {
        var (first, states) = Cycle([], bad: true, T0, delivered: true);
        Assert.Equal(AlertItemKind.Problem, Assert.Single(first.Items).Kind);

        var (quiet, states2) = Cycle(states, bad: true, T0.AddHours(1), delivered: true);
        Assert.Empty(quiet.Items);

        var (reminder, states3) = Cycle(states2, bad: true, T0.AddHours(4), delivered: true);
        Assert.Equal(AlertItemKind.Reminder, Assert.Single(reminder.Items).Kind);

        var (recovered, states4) = Cycle(states3, bad: false, T0.AddHours(5), delivered: true);
        Assert.Equal(AlertItemKind.Recovered, Assert.Single(recovered.Items).Kind);
        // The state outlives the recovery but is no longer marked notified.
        Assert.False(states4.Single().Value.Notified);
    }

    [Fact]
    public void An_undelivered_problem_is_retried_and_recovers_silently()
    {
        var (_, states) = Cycle([], bad: true, T0, delivered: false);
        var (again, states2) = Cycle(states, bad: true, T0.AddMinutes(2), delivered: false);
        Assert.Equal(AlertItemKind.Problem, Assert.Single(again.Items).Kind);

        // This commit is delivered, yet no Recovered item appears, because the problem was never
        // delivered.
        var (recovered, _) = Cycle(states2, bad: false, T0.AddMinutes(4), delivered: true);
        Assert.Empty(recovered.Items);
    }
}
