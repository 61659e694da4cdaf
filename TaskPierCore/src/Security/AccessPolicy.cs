using System.Security.Claims;
using System.Security.Principal;

namespace TaskPier.Core.Security;

/// <summary>How much a caller may do with TaskPier.</summary>
public enum AccessLevel
{
    /// <summary>
    /// Declared in ascending order so that comparisons such as "level &gt;= Change" mean "at least
    /// this much access"; reordering the values changes who may do what.
    /// </summary>
    None = 0,
    Read = 1,
    Change = 2,
}

/// <summary>Resolves which <see cref="AccessLevel"/> a caller has. Pure, so it is testable without
/// touching the computer.</summary>
public static class AccessPolicy
{
    /// <summary>Built-in Administrators, by its fixed well-known SID (it cannot be renamed).</summary>
    public static readonly SecurityIdentifier Administrators = new(WellKnownSidType.BuiltinAdministratorsSid, null);

    /// <summary>
    /// <paramref name="callerSids"/> is every SID the caller's token carries — user and groups, direct
    /// and nested. The two group SIDs are resolved by <see cref="LocalGroups"/> because a SID varies
    /// per PC.
    /// </summary>
    public static AccessLevel Evaluate(IReadOnlySet<SecurityIdentifier> callerSids,
        SecurityIdentifier usersGroup, SecurityIdentifier adminsGroup)
    {
        // The fixed Administrators SID is checked before the group lookups, so a local
        // administrator gets Change even when "TaskPier Admins" has not been created and resolves
        // to null.
        if (callerSids.Contains(Administrators) || (adminsGroup is not null && callerSids.Contains(adminsGroup)))
        {
            return AccessLevel.Change;
        }

        // A null group SID grants nothing, so a caller with no matching group falls through to
        // None rather than being let in.
        if (usersGroup is not null && callerSids.Contains(usersGroup))
        {
            return AccessLevel.Read;
        }

        return AccessLevel.None;
    }

    /// <summary>Add or change a monitored server. This makes the service connect to that computer with
    /// its own account, so it is a local-Administrators decision — not something an Admins-group member
    /// may grant themselves.</summary>
    public static bool CanChangeServers(IReadOnlySet<SecurityIdentifier> callerSids) =>
        callerSids.Contains(Administrators);

    /// <summary>
    /// Only Change may see command lines; Read and None never do.
    /// </summary>
    public static bool SeesCommandLines(AccessLevel level) => level >= AccessLevel.Change;

    /// <summary>The explanation for the access banner. <paramref name="isAdministrator"/> tells a local
    /// administrator apart from a member of the Admins group, who may not change servers.</summary>
    public static string Explain(AccessLevel level, bool isAdministrator)
    {
        // Only Change has two wordings, because an Admins-group member cannot change servers;
        // every other level shares the single-argument text.
        if (level != AccessLevel.Change)
        {
            return Explain(level);
        }

        return isAdministrator
            ? "You can view and change all of TaskPier's settings."
            : "You can view jobs and change the rules, alerts and per-job settings. Adding or changing "
              + "servers and Test connection need a local administrator (they make the service sign in "
              + "to another computer with its own account).";
    }

    /// <summary>The distinct SIDs of <paramref name="user"/>'s authenticated Windows identity: its user
    /// SID and its group SIDs, without the SIDs of its deny-only SID claims.</summary>
    public static HashSet<SecurityIdentifier> SidsOf(ClaimsPrincipal? user)
    {
        var sids = new HashSet<SecurityIdentifier>();

        // Only an authenticated, non-anonymous, non-guest Windows identity counts; any other
        // caller yields an empty set and so evaluates to None.
        var identity = user?.Identities.OfType<WindowsIdentity>()
            .FirstOrDefault(i => i.IsAuthenticated && !i.IsAnonymous && !i.IsGuest);
        if (identity is null)
        {
            return sids;
        }

        if (identity.User is not null)
        {
            sids.Add(identity.User);
        }

        // Groups can be null, and only entries already in SID form are taken, so no name lookup
        // happens here.
        foreach (var group in identity.Groups ?? new IdentityReferenceCollection())
        {
            if (group is SecurityIdentifier sid)
            {
                sids.Add(sid);
            }
        }

        // A deny-only SID only ever denies access, so it grants no membership: e.g. the
        // Administrators SID of a non-elevated administrator's token is kept out of the set.
        foreach (var claim in identity.Claims.Where(c => c.Type == ClaimTypes.DenyOnlySid))
        {
            try
            {
                sids.Remove(new SecurityIdentifier(claim.Value));
            }
            catch (ArgumentException)
            {
                // A claim value that is not a SID is skipped.
            }
        }

        // A HashSet drops duplicates.
        return sids;
    }

    /// <summary>The explanation of what a caller with <paramref name="level"/> may do.</summary>
    public static string Explain(AccessLevel level) => level switch
    {
        AccessLevel.Read => "You can view jobs and settings. Changing settings needs a local administrator "
                            + "or a member of the local group \"TaskPier Admins\".",
        AccessLevel.Change => "You can view and change TaskPier's settings.",
        _ => "You may not use TaskPier on this computer. Ask an administrator to add you to the local "
             + "group \"TaskPier Users\" (view) or \"TaskPier Admins\" (change)."
    };

    /// <summary>The caller's account name, for the access banner. A caller without a name is reported
    /// as unknown rather than guessed.</summary>
    public static string AccountOf(ClaimsPrincipal? user) =>
        user?.Identities.OfType<WindowsIdentity>().FirstOrDefault()?.Name
        ?? user?.Identity?.Name
        ?? "(unknown)";
}
