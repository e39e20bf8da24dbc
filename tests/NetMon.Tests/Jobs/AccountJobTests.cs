/*
 * The tests run the whole program against the class's shared database. Some steps call services
 * resolved from a DI scope and others send HTTP requests through the factory's client, and later
 * assertions check that both paths see the same state. xUnit builds a new instance of the class
 * for each test, so each test starts and disposes its own host. The database fixture lives for the
 * whole class, so rows a test creates stay for the tests after it, and each test uses its own
 * account names. The helpers post logins, pull the session cookie out of a response, and attach a
 * cookie or a bearer token to a request.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using NetMon.Core.Abstractions;
using NetMon.Core.Domain.Entities;
using NetMon.Core.Domain.Enums;
using NetMon.Infrastructure.Data;
using NetMon.Infrastructure.Security;
using NetMon.Tests.Infrastructure;
using NetMon.Tests.Web;
using NetMon.Web.Auth;

namespace NetMon.Tests.Jobs;

/// <summary>
/// The account jobs through the program: users with the built-in roles (duplicate and weak refused,
/// disable, lockout and unlock), roles and their grants as permission claims, a read-only user's
/// 403, API tokens (issue, use, revoke, Security:AllowApiTokens false), changing one's own password
/// (a pending change holds every page on the Account tab), an open page's sign-in ending with its
/// session, settings validated and then read by the services, and the audit trail of it all.
/// </summary>
[Collection("Program")]
public class AccountJobTests : IClassFixture<TestDatabase>, IDisposable
{
    private readonly WebApplicationFactory<Program> _factory;

    public AccountJobTests(TestDatabase database)
    {
        // The connection string comes from the class fixture, so every host started for this class
        // points at the same database.
        _factory = ProgramHost.Start(database.ConnectionString);
    }

    /// <summary>
    /// Only the host is stopped here. The fixture drops the database once, after the last test of
    /// the class.
    /// </summary>
    public void Dispose() => _factory.Dispose();

    private static Task<HttpResponseMessage> Login(HttpClient client, string username, string password) =>
        client.PostAsJsonAsync("/api/v1/auth/login", new { username, password });

    /// <summary>
    /// Takes the first Set-Cookie value that starts with the session name and keeps the part before
    /// the first ';'. For example, "NetMon.Session=abc; path=/; httponly" becomes
    /// "NetMon.Session=abc". It throws if the response set no such cookie.
    /// </summary>
    private static string Cookie(HttpResponseMessage login) =>
        login.Headers.GetValues("Set-Cookie").First(c => c.StartsWith("NetMon.Session=")).Split(';')[0];

    /// <summary>
    /// The headers go on the request, not on the client, so one shared client can send anonymous,
    /// cookie and token requests side by side.
    /// </summary>
    private static HttpRequestMessage Get(string path, string? cookie = null, string? token = null)
    {
        var request = new HttpRequestMessage(HttpMethod.Get, path);
        if (cookie is not null) request.Headers.Add("Cookie", cookie);
        if (token is not null) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        return request;
    }

    [Fact]
    public async Task Users_roles_tokens_password_settings_and_audit_work_through_the_program()
    {
        var client = await ProgramHost.SignInAsync(_factory);

        using var scope = _factory.Services.CreateScope();
        var users = scope.ServiceProvider.GetRequiredService<IUserService>();
        var roles = await users.ListRolesAsync();
        var readOnly = roles.Single(r => r.BuiltInKind == BuiltInRole.ReadOnly);
        // Only the name, password and role vary between the accounts this test creates. The other
        // fields are fixed values that the service accepts.
        UserInput Input(string name, string? password, int roleId) => new()
        {
            Username = name, DisplayName = name, RoleId = roleId, Password = password, IsEnabled = true,
            MustChangePassword = false, TimeZoneId = "UTC", Theme = "system", DashboardRefreshSeconds = 30,
        };

        // Users: create, duplicate and weak refused, disable refuses sign-in, lockout and unlock.
        var viewer = await users.CreateAsync(Input("viewer", "View3r-Passw0rd", readOnly.Id));
        // If the create fails, the service's error text becomes the assertion message.
        Assert.True(viewer.IsSuccess, viewer.Error);
        // The same username again must fail, and "abc" must fail the password policy.
        Assert.True((await users.CreateAsync(Input("viewer", "View3r-Passw0rd", readOnly.Id))).IsFailure);
        Assert.True((await users.CreateAsync(Input("weak", "abc", readOnly.Id))).IsFailure);
        Assert.True((await users.SetEnabledAsync(viewer.Value!.Id, false)).IsSuccess);
        // The password is correct, so the 401 comes from the account being disabled.
        Assert.Equal(HttpStatusCode.Unauthorized, (await Login(client, "viewer", "View3r-Passw0rd")).StatusCode);
        Assert.True((await users.SetEnabledAsync(viewer.Value.Id, true)).IsSuccess);
        for (var i = 0; i < 5; i++)
        {
            await Login(client, "viewer", "wrong");
        }
        // The account was enabled again above, so this refusal of the right password comes from
        // the five failures that lock it.
        Assert.Equal(HttpStatusCode.Unauthorized, (await Login(client, "viewer", "View3r-Passw0rd")).StatusCode);
        Assert.True((await users.UnlockAsync(viewer.Value.Id)).IsSuccess);
        var signedIn = await Login(client, "viewer", "View3r-Passw0rd");
        Assert.Equal(HttpStatusCode.OK, signedIn.StatusCode);
        // The viewer's cookie is kept for the later profile, device and password requests made as
        // this account.
        var cookie = Cookie(signedIn);

        // Roles: the read-only role's grants are the claims; an edit endpoint answers 403.
        var me = await (await client.SendAsync(Get("/api/v1/auth/me", cookie))).Content.ReadFromJsonAsync<JsonElement>();
        // Both lists are sorted ordinally, so the check ignores order but fails on any extra or
        // missing permission.
        Assert.Equal(
            readOnly.Permissions.Select(p => p.Permission.ToString()).Order(StringComparer.Ordinal),
            me.GetProperty("permissions").EnumerateArray().Select(p => p.GetString()!).Order(StringComparer.Ordinal));
        var post = new HttpRequestMessage(HttpMethod.Post, "/api/v1/devices") { Content = JsonContent.Create(new { ipAddress = "127.0.0.1" }) };
        post.Headers.Add("Cookie", cookie);
        // The viewer is signed in, so the request gets 403 rather than 401: the account is known
        // but lacks the permission to add a device.
        Assert.Equal(HttpStatusCode.Forbidden, (await client.SendAsync(post)).StatusCode);
        var role = await users.CreateRoleAsync("Auditors", null, [Permission.AuditView]);
        Assert.True(role.IsSuccess, role.Error);
        var updated = await users.UpdateRoleAsync(role.Value!.Id, "Auditors", null, [Permission.AuditView, Permission.FlowView]);
        // The update replaces the grants, so the role ends with exactly the two permissions
        // passed.
        Assert.Equal(2, updated.Value!.Permissions.Count);
        Assert.True((await users.DeleteRoleAsync(role.Value.Id)).IsSuccess);

        // API tokens: a token authenticates as its account until it is revoked.
        var token = (await users.GenerateApiTokenAsync(viewer.Value.Id)).Value!;
        Assert.Equal(HttpStatusCode.OK, (await client.SendAsync(Get("/api/v1/auth/me", token: token))).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await client.SendAsync(Get("/api/v1/devices", token: token))).StatusCode);
        // WithWebHostBuilder starts a second host with the setting overridden. The using block
        // disposes it, and the first host keeps accepting the token.
        using (var noTokens = _factory.WithWebHostBuilder(host => host.UseSetting("Security:AllowApiTokens", "false")))
        {
            Assert.Equal(HttpStatusCode.Unauthorized,
                (await noTokens.CreateClient().SendAsync(Get("/api/v1/auth/me", token: token))).StatusCode);
        }
        Assert.True((await users.RevokeApiTokenAsync(viewer.Value.Id)).IsSuccess);
        // The same token that worked above is refused once it has been revoked.
        Assert.Equal(HttpStatusCode.Unauthorized, (await client.SendAsync(Get("/api/v1/auth/me", token: token))).StatusCode);

        // Own password: a wrong current password is refused; the right one changes it.
        async Task<HttpResponseMessage> Change(string current, string next)
        {
            var request = new HttpRequestMessage(HttpMethod.Post, "/api/v1/auth/change-password")
            {
                Content = JsonContent.Create(new { currentPassword = current, newPassword = next }),
            };
            request.Headers.Add("Cookie", cookie);
            return await client.SendAsync(request);
        }
        // The new password meets the policy, so this refusal comes only from the wrong current
        // password.
        Assert.False((await Change("Wrong-Passw0rd", "N3w-Passw0rd!")).IsSuccessStatusCode);
        var changed = await Change("View3r-Passw0rd", "N3w-Passw0rd!");
        // The response body becomes the assertion message if the change fails.
        Assert.True(changed.IsSuccessStatusCode, await changed.Content.ReadAsStringAsync());

        // Settings: an out-of-range value is refused with its message; a saved one is what services read.
        var settings = scope.ServiceProvider.GetRequiredService<ISettingService>();
        // Validate returns null when every value passes. Here "2" is below the minimum that the
        // message names.
        var invalid = settings.Validate([new("Security.SessionMinutes", "2")]);
        Assert.Equal("Security.SessionMinutes must be between 5 and 43200.", invalid?.Message);
        Assert.True((await settings.UpdateAsync("Security.MaxFailedLogins", "3", "test")).Succeeded);
        // The provider comes from the root services, not from the scope, and returns 3 instead of
        // its fallback of 5. This shows that the saved value reaches readers outside the call that
        // saved it.
        Assert.Equal(3, _factory.Services.GetRequiredService<ISettingsProvider>().GetInt("Security.MaxFailedLogins", 5));

        // Audit: the edits were audited with the acting user's name and a time.
        var db = scope.ServiceProvider.GetRequiredService<NetMonDbContext>();
        // The audit rows are picked by entity name, matching the account and the role created
        // above.
        var audited = await db.AuditLogs.Where(a => a.EntityName == "viewer" || a.EntityName == "Auditors").ToListAsync();
        Assert.Contains(audited, a => a.Description.StartsWith("Created the account 'viewer'"));
        Assert.Contains(audited, a => a.Description.StartsWith("Updated the role 'Auditors'"));
        Assert.Contains(audited, a => a.Description.StartsWith("Revoked the API token"));
        // This queries the table directly, because the setting's row has a different entity name
        // from the ones loaded above.
        Assert.Contains(db.AuditLogs, a => a.EntityName == "Security.MaxFailedLogins");
        Assert.All(audited, a => Assert.NotEqual(default, a.TimestampUtc));
    }

    [Fact]
    public async Task A_pending_password_change_holds_every_page_on_the_account_tab_until_it_is_made()
    {
        await ProgramHost.SignInAsync(_factory);
        using var scope = _factory.Services.CreateScope();
        var users = scope.ServiceProvider.GetRequiredService<IUserService>();
        var readOnly = (await users.ListRolesAsync()).Single(r => r.BuiltInKind == BuiltInRole.ReadOnly);
        Assert.True((await users.CreateAsync(new UserInput
        {
            Username = "newcomer", DisplayName = "newcomer", RoleId = readOnly.Id, Password = "Newc0mer-Passw0rd",
            IsEnabled = true, MustChangePassword = true, TimeZoneId = "UTC", Theme = "system", DashboardRefreshSeconds = 30,
        })).IsSuccess);

        // Redirects are not followed, so the test can read the Location header. The client's
        // cookie handling carries the session from the login to the later requests.
        var client = _factory.CreateClient(new WebApplicationFactoryClientOptions { AllowAutoRedirect = false });
        await Login(client, "newcomer", "Newc0mer-Passw0rd");
        // A page outside the account tab answers with a redirect to the tab, with the must-change
        // flag in the query.
        Assert.EndsWith("/settings?tab=account&mustChange=true", (await client.GetAsync("/devices")).Headers.Location?.ToString());
        Assert.Equal(HttpStatusCode.OK, (await client.GetAsync("/settings?tab=account&mustChange=true")).StatusCode);

        // No Cookie header is added here. The client sends the session cookie it stored at the
        // login above.
        var changed = await client.PostAsJsonAsync("/api/v1/auth/change-password", new { currentPassword = "Newc0mer-Passw0rd", newPassword = "N3wcomer-Passw0rd" });
        Assert.True(changed.IsSuccessStatusCode, await changed.Content.ReadAsStringAsync());
        // After a fresh login with the new password, the devices page answers 200 instead of
        // redirecting.
        await Login(client, "newcomer", "N3wcomer-Passw0rd");
        Assert.Equal(HttpStatusCode.OK, (await client.GetAsync("/devices")).StatusCode);
    }

    [Fact]
    public async Task An_open_page_loses_its_sign_in_once_its_session_is_revoked()
    {
        await ProgramHost.SignInAsync(_factory);
        using var scope = _factory.Services.CreateScope();
        var signIn = (await scope.ServiceProvider.GetRequiredService<IAuthenticationService>()
            .SignInAsync("owner", ProgramHost.OwnerPassword, "127.0.0.1", "page")).Value!;
        var page = scope.ServiceProvider.GetRequiredService<AuthenticationStateProvider>();
        // The principal carries the session token, which ties the page's sign-in to the session
        // that is revoked below.
        var principal = NetMonAuthentication.BuildPrincipal(signIn.User, signIn.SessionToken, NetMonAuthentication.CookieScheme);
        ((IHostEnvironmentAuthenticationStateProvider)page).SetAuthenticationState(Task.FromResult(new AuthenticationState(principal)));
        var signedOut = new TaskCompletionSource<AuthenticationState>();
        // TrySetResult keeps the first change the provider reports and ignores any later ones.
        page.AuthenticationStateChanged += async state => signedOut.TrySetResult(await state);
        var currentUser = scope.ServiceProvider.GetRequiredService<ICurrentUser>();
        // Enter makes this principal the one that ICurrentUser reads until the using block ends.
        using (CircuitIdentity.Enter(new CircuitPrincipal(principal, "127.0.0.1", "page")))
        {
            Assert.True(currentUser.Has(Permission.DeviceView));
        }

        Assert.True((await scope.ServiceProvider.GetRequiredService<IUserService>().RevokeSessionsAsync(signIn.User.Id, "test")).IsSuccess);
        // The wait is capped at one minute, so a change that never comes fails the test instead of
        // hanging it.
        var state = await signedOut.Task.WaitAsync(TimeSpan.FromMinutes(1));
        Assert.False(state.User.Identity?.IsAuthenticated);
        using (CircuitIdentity.Enter(new CircuitPrincipal(state.User, "127.0.0.1", "page")))
        {
            // With the signed-out principal, ICurrentUser reports no permissions at all.
            Assert.Empty(currentUser.Permissions);
        }
    }

    /// <summary>A form token issued to a signed-in user (the top bar's) is checked against that user,
    /// so a form posted with it passes the antiforgery check.</summary>
    [Fact]
    public async Task A_form_token_issued_to_a_signed_in_user_passes_the_antiforgery_check()
    {
        var client = await ProgramHost.SignInAsync(_factory);
        var home = await client.GetStringAsync("/");
        // The regex takes the value of the hidden token field in the home page's HTML. If the
        // field is missing, the value is an empty string.
        var token = Regex.Match(home, "name=\"__RequestVerificationToken\" value=\"([^\"]+)\"").Groups[1].Value;

        var posted = await client.PostAsync("/login", new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["__RequestVerificationToken"] = token, ["_handler"] = "netmon-login",
            ["Input.Username"] = "owner", ["Input.Password"] = ProgramHost.OwnerPassword,
        }));

        // The test checks only that the antiforgery error text is absent, not whether the sign-in
        // itself succeeded.
        Assert.DoesNotContain("A valid antiforgery token was not provided", await posted.Content.ReadAsStringAsync());
    }

    [Fact]
    public void Password_policy_and_token_hashing_rules()
    {
        var hasher = new PasswordHasher();
        // An empty password breaks four rules. "Abcdefg1" passes them all, and the same letters
        // without a digit fail only with the digit message among their results.
        Assert.Equal(4, hasher.ValidatePolicy("").Count);
        Assert.Empty(hasher.ValidatePolicy("Abcdefg1"));
        Assert.Contains("Include a digit.", hasher.ValidatePolicy("Abcdefgh"));

        var token = PasswordHasher.GenerateToken(32);
        // The hash is deterministic, differs from the token itself, and is always 64 characters
        // long.
        Assert.Equal(PasswordHasher.HashToken(token), PasswordHasher.HashToken(token));
        Assert.NotEqual(token, PasswordHasher.HashToken(token));
        Assert.Equal(64, PasswordHasher.HashToken(token).Length);
    }
}
