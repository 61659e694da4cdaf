using TaskPier.Shared;

namespace TaskPier.Core.Alerting;

/// <summary>What <see cref="AlertDecider"/> decides for one subject.</summary>
public enum AlertItemKind
{
    /// <summary>A new problem, or more kinds of problem on a subject already bad. Always sent.</summary>
    Problem,
    /// <summary>Still the same problems, repeated after the reminder interval went by.</summary>
    Reminder,
    /// <summary>It is fine again.</summary>
    Recovered,
}

/// <summary>The pure decision function of the alert system: states in, decisions out, no I/O.</summary>
public static class AlertDecider
{
    /// <param name="states">The stored per-subject state, indexed by <see cref="AlertSubject.Key"/>.</param>
    /// <param name="evaluated">Every subject the collector could actually evaluate this cycle (Evaluable).</param>
    /// <param name="settings">The current alert settings.</param>
    /// <param name="nowUtc">When this cycle's evaluation started.</param>
    /// <param name="forceRecovered">Send recovery mail once even if <c>SendRecovered</c> is off (cancel path).</param>
    public static AlertDecision Decide(IReadOnlyDictionary<string, AlertSubjectState> states, IReadOnlyList<AlertSubject> evaluated, AlertSettings settings, DateTime nowUtc, bool forceRecovered = false)
    {
        var decision = new AlertDecision();
        foreach (var subject in evaluated)
        {
            // A subject with no stored state leaves st null, which the branches below treat as
            // never bad and never notified.
            states.TryGetValue(subject.Key, out var st);
            // Works on a copy so the stored states stay untouched until Commit decides what
            // delivery proved.
            var next = st?.Copy() ?? new AlertSubjectState { SubjectKey = subject.Key };
            next.LastSeenUtc = nowUtc;
            var kinds = subject.Problems.Select(p => p.Kind).ToHashSet();

            if (subject.IsBad)
            {
                // Covers a subject never seen and one that was fine last cycle; FirstBadUtc
                // restarts from this cycle either way.
                if (st is null || !st.Bad)
                {
                    decision.Items.Add(new AlertItem { Kind = AlertItemKind.Problem, Subject = subject, NewKinds = kinds.ToList() });
                    next.Bad = true;
                    next.Notified = false;     // set once delivery succeeds
                    next.FirstBadUtc = nowUtc;
                }
                else
                {
                    // Only kinds not already stored count as new, so a subject that keeps the same
                    // problems does not raise a new Problem item.
                    var added = kinds.Except(st.Kinds).ToList();
                    if (added.Count > 0 || !st.Notified)
                    {
                        // Another problem appeared, or a problem the stored state has never
                        // actually announced. Either way it is ONE notification, so report it
                        // as one; announcing "now also failing" when nothing was ever sent
                        // would contradict the list.
                        decision.Items.Add(new AlertItem { Kind = AlertItemKind.Problem, Subject = subject, NewKinds = added.Count > 0 ? added : kinds.ToList() });
                    }
                    else if (settings.ReminderHours > 0 && st.LastAlertUtc is { } lastOne && nowUtc - lastOne >= TimeSpan.FromHours(settings.ReminderHours))
                    {
                        decision.Items.Add(new AlertItem { Kind = AlertItemKind.Reminder, Subject = subject });
                    }
                    // New kinds clear Notified so that, if this delivery fails, the next cycle
                    // announces them again instead of sending a reminder.
                    if (added.Count > 0) next.Notified = false;
                }
                next.Kinds = kinds;
            }
            else
            {
                // Recovery is only announced for a problem that was actually delivered; one that
                // was never sent recovers silently.
                if (st is { Notified: true } && (settings.SendRecovered || forceRecovered))
                {
                    decision.Items.Add(new AlertItem { Kind = AlertItemKind.Recovered, Subject = subject });
                }
                next.Bad = false;
                next.Kinds = [];
                // Leaves Notified true after a recovery item so Commit can clear it once delivery
                // succeeds; with recovery mail off it is cleared at once.
                next.Notified = st is { Notified: true } && settings.SendRecovered | forceRecovered;
                next.FirstBadUtc = null;
            }
            decision.States[subject.Key] = next;
        }
        return decision;
    }

    /// <summary>
    /// Merge the delivery outcome into the states. They are always saved (so a failed attempt
    /// can be retried next cycle), but <c>Notified</c> and <c>LastAlertUtc</c> only say the mail
    /// reached someone when <paramref name="delivered"/> is true.
    /// </summary>
    public static IReadOnlyCollection<AlertSubjectState> Commit(AlertDecision decision, bool delivered, DateTime nowUtc)
    {
        if (delivered)
        {
            foreach (var item in decision.Items)
            {
                if (!decision.States.TryGetValue(item.Subject.Key, out var st)) continue;
                // A delivered recovery clears Notified, so a later relapse counts as a fresh
                // problem.
                st.Notified = item.Kind != AlertItemKind.Recovered;
                st.LastAlertUtc = nowUtc;
            }
        }
        return decision.States.Values;
    }
}
