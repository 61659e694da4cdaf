using System.Security.Principal;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using TaskPier.Core.Security;
using TaskPier.Shared;

namespace TaskPier.Api;

/// <summary>Requirement for changing the configured servers.</summary>
internal sealed class ServersRequirement : IAuthorizationRequirement;

internal sealed class AccessRequirement(AccessLevel needed) : IAuthorizationRequirement
{
    public AccessLevel Needed { get; } = needed;
}

/// <summary>
/// Never calls Fail, so an AccessRequirement the level doesn't reach stays unmet without blocking
/// other handlers. Levels are compared by their enum order, so AccessLevel values must rise with
/// privilege.
/// </summary>
internal sealed class AccessHandler(LocalGroups groups) : AuthorizationHandler<AccessRequirement>
{
    protected override Task HandleRequirementAsync
        (AuthorizationHandlerContext context, AccessRequirement requirement)
    {
        // Nobody signed in has no SIDs to read; the sign-in challenge answers first.
        if (context.User.Identity?.IsAuthenticated != true) return Task.CompletedTask;
        // Membership is read from the caller's SIDs against the two groups on every evaluation.
        var level = AccessPolicy.Evaluate(AccessPolicy.SidsOf(context.User),
            groups.Users, groups.Admins);
        if (level >= requirement.Needed)
            context.Succeed(requirement);
        return Task.CompletedTask;
    }
}

/// <summary>
/// Succeeds only when the caller's SIDs may change servers; otherwise the requirement is left
/// unmet.
/// </summary>
internal sealed class ServersHandler : AuthorizationHandler<ServersRequirement>
{
    protected override Task HandleRequirementAsync
        (AuthorizationHandlerContext context, ServersRequirement requirement)
    {
        if (context.User.Identity?.IsAuthenticated == true && AccessPolicy.CanChangeServers(AccessPolicy.SidsOf(context.User)))
            context.Succeed(requirement);
        return Task.CompletedTask;
    }
}

internal static class RequestGuard
{
    public const string HandshakeMessage = "An anonymous request was received in between authentication handshake requests";

    // Negotiate allows one anonymous request per connection - during its
    // handshake - and anonymous requests fail before the page handler runs,
    // so a bad one becomes a 401 carrying the auth challenge the browser
    // needs to send its credentials with the retried request. The exception
    // surfaces here, where OUR response has not started yet, so it is
    // rebuilt.
    public static async Task InvokeAsync(HttpContext context, RequestDelegate next)
    {
        var host = context.Request.Host;
        // This compares the Host header the client sent, so a call that reaches the port under any
        // other name gets a 400 before authentication or handlers run.
        if (!LoopbackHost.IsAllowed(host.Value, ServiceDefaults.ApiPort))
        {
            context.Response.StatusCode = 400;
            await context.Response.WriteAsJsonAsync(
                new ApiError($"Call TaskPier at {ServiceDefaults.ApiBaseUrl}."));
            return;
        }

        // Presence check, not HTML detection: no browser supplies this header
        // on a plain form submit, so it keeps ambient submissions out of the
        // UI's mutating endpoints without hardcoding the SPA's content type.
        if (!context.Request.Headers.ContainsKey(ServiceDefaults.ClientHeader))
        {
            context.Response.StatusCode = 400;
            await context.Response.WriteAsJsonAsync(new ApiError("The X-TaskPier header is missing."));
            return;
        }

        try
        {
            await next(context);
        }
        catch (InvalidOperationException exception)
            when (!context.Response.HasStarted
               && exception.Message.Contains(HandshakeMessage, System.StringComparison.Ordinal))
        {
            // Clear drops any status, headers and body set earlier, so only the 401 challenge goes
            // out.
            context.Response.Clear();
            context.Response.StatusCode = 401;
            // The scheme name must match the Negotiate handler, or the browser won't start the
            // handshake again.
            context.Response.Headers.WWWAuthenticate = "Negotiate";

            // Closing tears the failed handshake connection down, so the
            // browser's retry after the 401 gets a fresh connection.
            context.Response.Headers.Connection = "close";
        }
    }
}
