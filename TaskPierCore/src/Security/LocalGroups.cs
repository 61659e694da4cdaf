using System.Collections.Concurrent;
using System.Security.Principal;
using TaskPier.Shared;

namespace TaskPier.Core.Security;

/// <summary>
/// Resolves the SIDs of the local access groups "TaskPier Users" and "TaskPier Admins".
/// </summary>
public sealed class LocalGroups
{
    /// <summary>
    /// Null while the group does not exist on this computer or cannot be translated.
    /// </summary>
    public SecurityIdentifier? Users => Resolve(ServiceDefaults.UsersGroup);

    public SecurityIdentifier? Admins => Resolve(ServiceDefaults.AdminsGroup);

    /// <summary>
    /// Cached per group name with a TTL — a group that has not been created yet is a miss not a blank,
    /// so creating it takes effect within <see cref="_ttl"/> rather than needing a service restart.
    /// </summary>
    private readonly ConcurrentDictionary<string, (SecurityIdentifier? Sid, DateTime ResolvedUtc)> _cache =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// A lookup result, found or not, is reused for five minutes before the name is translated
    /// again.
    /// </summary>
    private readonly TimeSpan _ttl = TimeSpan.FromMinutes(5);

    private SecurityIdentifier? Resolve(string group)
    {
        // The cache is keyed case-insensitively, so "taskpier users" and "TaskPier Users" share
        // one entry.
        if (_cache.TryGetValue(group, out var hit) && DateTime.UtcNow - hit.ResolvedUtc < _ttl)
        {
            return hit.Sid;
        }

        SecurityIdentifier? sid = null;
        try
        {
            // A SID belongs to the machine it was issued by, so this is resolved against the local machine.
            sid = (SecurityIdentifier)new NTAccount(Environment.MachineName, group)
                .Translate(typeof(SecurityIdentifier));
        }
        catch (Exception ex) when (ex is IdentityNotMappedException or SystemException)
        {
        }

        // A failed lookup is cached as null too, so a missing group is retried at most once per
        // TTL rather than on every request.
        _cache[group] = (sid, DateTime.UtcNow);
        return sid;
    }
}
