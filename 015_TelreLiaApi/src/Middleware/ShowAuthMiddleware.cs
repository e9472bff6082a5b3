using Microsoft.AspNetCore.Http;
using TelreLia.Core.Commands;
using TelreLia.Core.Settings;
using TelreLia.Iam;

namespace TelreLia.Api.Middleware;

/// <summary>
/// Resolves who makes each request and refuses those that must be signed in. The caller is
/// taken from a login token (an <c>Authorization: Bearer</c> header or an <c>access_token</c>
/// query value, which SignalR clients use). Without a valid token the request gets 401 where the
/// settings require sign-in (<see cref="ServerSettings.ApiRequireAuth"/> for <c>/api</c> and
/// <c>/hubs</c>, <see cref="MobileSettings.RequireAuth"/> for <c>/api/v1/mobile</c>,
/// <see cref="ServerSettings.WebConsoleRequireAuth"/> for everything else); otherwise it runs as
/// "anonymous" with the super-admin role.
/// </summary>
public sealed class ShowAuthMiddleware
{
    private const string ContextKey = "TelreLia.ShowContext";

    private static readonly string[] ExemptPaths =
    {
        "/api/v1/auth/login",
        "/api/v1/health",
        "/api/v1/cluster/join-attempts",
    };

    private static readonly System.Text.RegularExpressions.Regex SpeakerStream = new(
        "^/api/(v1/audio/library/[^/]+/stream|network-speakers/[^/]+/stream\\.wav)$",
        System.Text.RegularExpressions.RegexOptions.IgnoreCase);

    private readonly RequestDelegate _next;
    private readonly SettingsService _settings;
    private readonly MobileSettingsService _mobileSettings;
    private readonly AuthService _auth;

    public ShowAuthMiddleware(
        RequestDelegate next,
        SettingsService settings,
        MobileSettingsService mobileSettings,
        AuthService auth)
    {
        _next = next;
        _settings = settings;
        _mobileSettings = mobileSettings;
        _auth = auth;
    }

    /// <summary>The caller of the request as the middleware resolved it.</summary>
    public static ShowContext ContextFor(HttpContext context)
        => context.Items[ContextKey] as ShowContext ?? Anonymous();

    /// <summary>
    /// Endpoint filter for admin routes (users, settings, shows, cluster): answers 403 unless the
    /// caller has the super-admin role.
    /// </summary>
    public static async ValueTask<object?> RequireSuperAdmin(EndpointFilterInvocationContext context, EndpointFilterDelegate next)
    {
        if (ContextFor(context.HttpContext).Role != DefaultPermissionService.SuperAdmin)
            return Results.StatusCode(StatusCodes.Status403Forbidden);
        return await next(context).ConfigureAwait(false);
    }

    /// <summary>The login token the request carries, or null.</summary>
    public static string? TokenFor(HttpContext context)
    {
        var header = context.Request.Headers.Authorization.ToString();
        if (header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase))
        {
            var token = header["Bearer ".Length..].Trim();
            if (token.Length > 0) return token;
        }
        var query = context.Request.Query["access_token"].ToString();
        return query.Length > 0 ? query : null;
    }

    public async Task InvokeAsync(HttpContext context)
    {
        var user = await _auth.ValidateAsync(TokenFor(context)).ConfigureAwait(false);
        if (user is not null)
        {
            context.Items[ContextKey] = new ShowContext
            {
                UserId = user.Id,
                Username = user.Username,
                Role = user.Role,
            };
        }
        else if (!IsExempt(context) && RequiresAuth(context.Request.Path))
        {
            context.Response.StatusCode = StatusCodes.Status401Unauthorized;
            return;
        }
        else
        {
            context.Items[ContextKey] = Anonymous();
        }
        await _next(context).ConfigureAwait(false);
    }

    /// <summary>
    /// The program's own clients that carry no login token: the cluster's gRPC service, the stream
    /// URLs handed to network speakers, and the interactive pages and hub (which check their own
    /// projector key).
    /// </summary>
    private static bool IsExempt(HttpContext context)
    {
        var path = context.Request.Path;
        return ExemptPaths.Any(p => path.Equals(p, StringComparison.OrdinalIgnoreCase))
            || path.StartsWithSegments("/telrelia.cluster.ClusterComm")
            || path.StartsWithSegments("/ia", StringComparison.OrdinalIgnoreCase)
            || path.StartsWithSegments("/hubs/interactive", StringComparison.OrdinalIgnoreCase)
            || SpeakerStream.IsMatch(path.Value ?? "");
    }

    private bool RequiresAuth(PathString path)
    {
        if (path.StartsWithSegments("/api/v1/mobile", StringComparison.OrdinalIgnoreCase)
            && _mobileSettings.Current.RequireAuth)
            return true;
        if (path.StartsWithSegments("/api", StringComparison.OrdinalIgnoreCase)
            || path.StartsWithSegments("/hubs", StringComparison.OrdinalIgnoreCase))
            return _settings.Current.ApiRequireAuth;
        return _settings.Current.WebConsoleRequireAuth;
    }

    private static ShowContext Anonymous() => new()
    {
        UserId = "anonymous",
        Username = "anonymous",
        Role = DefaultPermissionService.SuperAdmin,
    };
}
