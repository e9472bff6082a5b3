/*
 * Maps the authentication routes. Login returns a token and a user view. Logout ends the session
 * whose token the middleware read, and me echoes the middleware's caller context. A users group
 * lists, creates, updates and deletes accounts through UserStore. Every account response goes
 * through View, which exposes only id, username and role.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using TelreLia.Api.Middleware;
using TelreLia.Core.Iam;
using TelreLia.Iam;

namespace TelreLia.Api.Auth;

/// <summary>Login sessions, the caller's identity and the local user accounts.</summary>
public static class AuthEndpoints
{
    public static void Map(WebApplication app)
    {
        app.MapPost("/api/v1/auth/login", async (LoginRequest body, AuthService auth) =>
        {
            // Missing fields become empty strings, so LoginAsync never receives null. A null
            // result gives one 401 message whether the username or the password was wrong.
            var login = await auth.LoginAsync(body.Username ?? "", body.Password ?? "");
            return login is { } ok
                ? Results.Ok(new { token = ok.Token, user = View(ok.User) })
                : Results.Json(new { error = "Invalid username or password" }, statusCode: StatusCodes.Status401Unauthorized);
        });

        app.MapPost("/api/v1/auth/logout", (HttpContext http, AuthService auth) =>
            Results.Ok(new { loggedOut = auth.Logout(ShowAuthMiddleware.TokenFor(http)) }));

        app.MapGet("/api/v1/auth/me", (HttpContext http) =>
        {
            var ctx = ShowAuthMiddleware.ContextFor(http);
            return Results.Ok(new { userId = ctx.UserId, username = ctx.Username, role = ctx.Role });
        });

        // The super-admin filter covers every route in this group; login, logout and me sit
        // outside it.
        var users = app.MapGroup("/api/v1/auth/users").AddEndpointFilter(ShowAuthMiddleware.RequireSuperAdmin);

        users.MapGet("", async (UserStore store) => Results.Ok((await store.ListAsync()).Select(View)));

        users.MapPost("", async (UserRequest body, UserStore store) =>
        {
            try
            {
                // An omitted role defaults to Operator. Only ArgumentException from the store
                // becomes a 400 with its message; other exceptions propagate.
                var user = await store.CreateAsync(body.Username ?? "", body.Password ?? "", body.Role ?? DefaultPermissionService.Operator);
                return Results.Ok(View(user));
            }
            catch (ArgumentException ex)
            {
                return Results.BadRequest(new { error = ex.Message });
            }
        });

        users.MapPut("/{id}", async (string id, UserRequest body, UserStore store) =>
        {
            // A null password or role is passed through unchanged to the store; a null result
            // means no such user and gives 404.
            var user = await store.UpdateAsync(id, body.Password, body.Role);
            return user is null ? Results.NotFound(new { error = $"User '{id}' not found" }) : Results.Ok(View(user));
        });

        users.MapDelete("/{id}", async (string id, UserStore store) =>
            await store.DeleteAsync(id) ? Results.NoContent() : Results.NotFound(new { error = $"User '{id}' not found" }));
    }

    private static object View(UserAccount user) => new { id = user.Id, username = user.Username, role = user.Role };
}
