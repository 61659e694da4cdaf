using System.Security.Claims;
using System.Security.Principal;
using TaskPier.Core.Storage;
using Serilog;
using TaskPier.Shared;

namespace TaskPier.Core.Security;

/// <summary>
/// What an Active Directory group is allowed to do.
/// </summary>
public enum AccessLevel
{
    /// <summary>No rights at all.</summary>
    None,

    /// <summary>Every screen, every job. Nothing changes anything.</summary>
    Read,

    /// <summary>Reading, and the change actions.</summary>
    Change
}
