/*
 * The users part through HTTP on the real pipeline: the first account, made by the start's --add-user
 * option on a fresh installation in DisableAuthentication mode, then, on the same database with authentication on, sign-in and own
 * account (J1), user management (J2), roles and permissions (J3) and the licence gate. No licence
 * key that passes the check is made: the program runs unlicensed, as a fresh installation does.
 */
using System.IdentityModel.Tokens.Jwt;
using System.Net;
using System.Net.Http.Json;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using BrameRix.Data;
using BrameRix.Dtos.UserDtos;
using BrameRix.Infrastructure.ResponseHandler;
using BrameRix.Models;
using BrameRix.Services.Interfaces;
using BrameRix.Services.RBAC;
using BrameRix.Services.SettingsService;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.IdentityModel.Tokens;

namespace BrameRix.Tests;

/// <summary>
/// Shared by every test in UsersTests through IClassFixture, so xUnit builds it once, runs
/// InitializeAsync before the first test and DisposeAsync after the last. Two hosts work on one
/// database: NoAuthHost creates and prepares it, the first account is added through the start
/// option, and only then is Host started on the same database name. Because every test writes to
/// that shared database, each one adds users under its own names.
/// </summary>
public sealed class UsersFixture : IAsyncLifetime
{
    /// <summary>
    /// The user name handed to --add-user. It is also matched in that option's printed line, and
    /// the tests sign in with it.
    /// </summary>
    public const string AdminName = "admin";

    /// <summary>The password --add-user generated and printed for the first account.</summary>
    public string AdminPassword { get; private set; } = null!;

    /// <summary>The fresh installation, started in DisableAuthentication mode.</summary>
    public TestHost NoAuthHost { get; } = new(new() { ["AdvancedSettings:DisableAuthentication"] = "true" });

    /// <summary>The same database, started again with authentication on.</summary>
    public TestHost Host { get; private set; } = null!;

    /// <summary>
    /// Read from the Roles table by the Admin role's name once the database is prepared. The tests
    /// pass it as the only role when they add users, because the unlicensed program refuses any
    /// other built-in role.
    /// </summary>
    public long AdminRoleId { get; private set; }

    public async Task InitializeAsync()
    {
        // PrepareDatabaseAsync must run first, so the schema and seeded roles exist before
        // --add-user writes the account and before the role query below.
        await NoAuthHost.StartAsync();

        // The add action refuses while authentication is disabled, so the first account comes from
        // the start's --add-user option, on that mode's configuration.
        var (exitCode, output) = await RunStartOptionAsync(NoAuthHost, "--add-user", AdminName);
        // A zero exit code means the option added the user. Any other code fails the whole
        // fixture, and with it every test in the class.
        Assert.Equal(0, exitCode);
        // The regex captures the run of non-whitespace after "Password: ". For example, "... Admin
        // role. Password: s3cret" yields "s3cret". If the line is not printed, the group's value
        // is empty, which the next assertion catches.
        AdminPassword = Regex.Match(output, $"'{AdminName}' was added with the Admin role. Password: (\\S+)").Groups[1].Value;
        Assert.NotEmpty(AdminPassword);

        // The braces-less await using disposes the scope right after the role query.
        await using (var scope = NoAuthHost.Scope())
            AdminRoleId = await scope.ServiceProvider.GetRequiredService<BrameRixContext>().Roles
                .Where(r => r.Name == BuiltInRolesList.Admin.Name).Select(r => r.Id).SingleAsync();

        // Passing the database name makes this host reuse the prepared database instead of
        // creating a fresh one. No settings are passed, so DisableAuthentication is not overridden
        // here. It still gets its own temporary WorkDirectory.
        Host = new TestHost(databaseName: NoAuthHost.DatabaseName);
        // The same database is prepared a second time, as a restart of the program would do it.
        await Host.StartAsync();
    }

    /// <summary>Runs the program's start with the host's settings and one option; answers its exit code and what it printed.</summary>
    public static async Task<(int ExitCode, string Output)> RunStartOptionAsync(TestHost host, string option, string value)
    {
        // Each call writes to the same file name in the host's work directory, overwriting what an
        // earlier call wrote there.
        var configFile = Path.Combine(host.WorkDirectory, "start-option.json");
        // Settings serialises as one flat JSON object whose names keep the "Section:Key" form,
        // e.g. {"Database:Name": "bramerix_test_..."}. Main reads it back through --config.
        await File.WriteAllTextAsync(configFile, JsonSerializer.Serialize(host.Settings));
        var output = new StringWriter();
        var console = Console.Out;
        // Console.Out is process-wide. Anything written to the console while Main runs lands in
        // this writer, next to the password line the callers parse.
        Console.SetOut(output);
        try
        {
            // Main runs in this process with the same arguments a command-line start would get.
            // The output is read only after Main has returned its exit code.
            return (await Program.Main(["--config", configFile, option, value]), output.ToString());
        }
        finally
        {
            // Restoring the console in finally keeps a throwing Main from leaving later tests
            // writing into a dead StringWriter.
            Console.SetOut(console);
        }
    }

    /// <summary>
    /// Host is null if InitializeAsync failed before assigning it, hence the null-conditional call.
    /// Both hosts drop the same database on dispose. TestHost.Dispose swallows exceptions, so the
    /// second drop, finding nothing, does no harm.
    /// </summary>
    public Task DisposeAsync()
    {
        Host?.Dispose();
        NoAuthHost.Dispose();
        return Task.CompletedTask;
    }
}

/// <summary>
/// All tests except the last-but-one's own host run against the fixture's hosts and shared
/// database. xUnit does not fix their order, so no test relies on users another test adds.
/// </summary>
public class UsersTests(UsersFixture fixture) : IClassFixture<UsersFixture>
{
    private const string Users = "/api/v1/Users";

    /// <summary>
    /// HandleCookies keeps whatever the login response sets, which is how later requests from the
    /// same client stay signed in. Each call returns a new client with an empty cookie store, so a
    /// throwaway login does not touch another client's session.
    /// </summary>
    private static HttpClient Client(TestHost host) =>
        host.CreateClient(new WebApplicationFactoryClientOptions { HandleCookies = true });

    /// <summary>
    /// Parses the whole body and throws if it is not JSON. It is used only on paths that answer in
    /// JSON.
    /// </summary>
    private static async Task<JsonElement> JsonOf(HttpResponseMessage response) =>
        JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement;

    /// <summary>
    /// Login answers 200 even for wrong credentials. Failure is reported in the body's "success"
    /// and "errorSummary", which the callers check.
    /// </summary>
    private static async Task<JsonElement> LoginAsync(HttpClient client, string login, string password)
    {
        var response = await client.PostAsJsonAsync(Users + "/login", new { login, password });
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        return await JsonOf(response);
    }

    /// <summary>
    /// Fails the test at once if the login is refused, so later calls on the returned client always
    /// run as that user.
    /// </summary>
    private async Task<HttpClient> SignedInAsync(string login, string password)
    {
        var client = Client(fixture.Host);
        Assert.True((await LoginAsync(client, login, password)).GetProperty("success").GetBoolean());
        return client;
    }

    /// <summary>Adds a user through the add action as the admin and answers its id.</summary>
    private async Task<long> AddUserAsync(HttpClient admin, string userName, string password, params long[] roles)
    {
        var response = await admin.PostAsJsonAsync(Users + "/add", new
        {
            userName,
            email = userName + "@example.test",
            password,
            status = UserStatus.Enabled,
            roles
        });
        var body = await JsonOf(response);
        // On failure the assertion message shows the response body, which holds the server's error
        // summary.
        Assert.True(response.StatusCode == HttpStatusCode.OK, body.ToString());
        return body.GetProperty("data").GetProperty("id").GetInt64();
    }

    [Fact]
    public async Task DisableAuthentication_EveryRequestRunsAsTheAnonymousAdmin_AndAccountActionsAreRefused()
    {
        // A client without any login, against the host started with authentication disabled.
        var client = Client(fixture.NoAuthHost);

        // No sign-in happened, yet the request is answered as the user "Anonymous", whose first
        // role is Admin.
        var me = await JsonOf(await client.GetAsync(Users + "/getCurrentUserDetails"));
        Assert.Equal("Anonymous", me.GetProperty("data").GetProperty("userName").GetString());
        Assert.Equal(BuiltInRolesList.Admin.Name, me.GetProperty("data").GetProperty("roles")[0].GetProperty("name").GetString());

        var list = await client.GetAsync(Users);
        Assert.Equal(HttpStatusCode.OK, list.StatusCode);
        // The listing is allowed and includes the account that --add-user wrote into this host's
        // database.
        Assert.Contains(UsersFixture.AdminName, await list.Content.ReadAsStringAsync());

        // Both responses are awaited, in order, while the array is built. The loop then checks
        // each one the same way.
        foreach (var refused in new[]
                 {
                     await client.PostAsJsonAsync(Users + "/login", new { login = UsersFixture.AdminName, password = fixture.AdminPassword }),
                     await client.PostAsJsonAsync(Users + "/add", new { userName = "x", password = "x", status = UserStatus.Enabled, roles = new[] { fixture.AdminRoleId } })
                 })
        {
            Assert.Equal(HttpStatusCode.BadRequest, refused.StatusCode);
            Assert.Equal("This action is not allowed when authentication is disabled.", (await JsonOf(refused)).GetProperty("errorSummary").GetString());
        }
    }

    [Fact]
    public async Task SignIn_WrongPasswordIsRefused_RightOneReadsOwnDetails_ThenSignOut()
    {
        var client = Client(fixture.Host);
        // A new client carries no cookie, so its own details are refused with 401.
        Assert.Equal(HttpStatusCode.Unauthorized, (await client.GetAsync(Users + "/getCurrentUserDetails")).StatusCode);

        var wrong = await LoginAsync(client, UsersFixture.AdminName, "not-the-password");
        Assert.False(wrong.GetProperty("success").GetBoolean());
        Assert.Equal("Wrong user credentials.", wrong.GetProperty("errorSummary").GetString());
        // A refused login sets up no session: the same client is still unauthorized.
        Assert.Equal(HttpStatusCode.Unauthorized, (await client.GetAsync(Users + "/getCurrentUserDetails")).StatusCode);

        Assert.True((await LoginAsync(client, UsersFixture.AdminName, fixture.AdminPassword)).GetProperty("success").GetBoolean());
        var me = (await JsonOf(await client.GetAsync(Users + "/getCurrentUserDetails"))).GetProperty("data");
        Assert.Equal(UsersFixture.AdminName, me.GetProperty("userName").GetString());
        // isTheLoggedInUser is true when the record read is the caller's own.
        Assert.True(me.GetProperty("isTheLoggedInUser").GetBoolean());

        Assert.Equal(HttpStatusCode.OK, (await client.PostAsync(Users + "/logout", null)).StatusCode);
        // After logout, the same client's stored cookie no longer authenticates.
        Assert.Equal(HttpStatusCode.Unauthorized, (await client.GetAsync(Users + "/getCurrentUserDetails")).StatusCode);
    }

    [Fact]
    public async Task ChangeMyPassword_NeedsTheCurrentPassword_ThenOnlyTheNewOneSignsIn()
    {
        var admin = await SignedInAsync(UsersFixture.AdminName, fixture.AdminPassword);
        await AddUserAsync(admin, "carol", "Carol-Old-1", fixture.AdminRoleId);
        var carol = await SignedInAsync("carol", "Carol-Old-1");

        var wrongCurrent = await carol.PostAsJsonAsync(Users + "/changeMyPassword", new { currentPassword = "nope", newPassword = "Carol-New-1", confirmNewPassword = "Carol-New-1" });
        // The wrong current password is refused. The next call succeeds with the old password as
        // current, which shows the refusal left the password unchanged.
        Assert.Equal(HttpStatusCode.BadRequest, wrongCurrent.StatusCode);

        var changed = await carol.PostAsJsonAsync(Users + "/changeMyPassword", new { currentPassword = "Carol-Old-1", newPassword = "Carol-New-1", confirmNewPassword = "Carol-New-1" });
        Assert.Equal(HttpStatusCode.OK, changed.StatusCode);

        // A fresh client, so carol's own signed-in session plays no part in this check.
        Assert.False((await LoginAsync(Client(fixture.Host), "carol", "Carol-Old-1")).GetProperty("success").GetBoolean());
        // The login matches the e-mail address as well as the user name.
        Assert.True((await LoginAsync(Client(fixture.Host), "carol@example.test", "Carol-New-1")).GetProperty("success").GetBoolean());
    }

    [Fact]
    public async Task ResetPasswordAtTheStart_OnlyThePrintedPasswordSignsIn_UnknownUserIsRefused()
    {
        var admin = await SignedInAsync(UsersFixture.AdminName, fixture.AdminPassword);
        await AddUserAsync(admin, "ivan", "Ivan-Old-1", fixture.AdminRoleId);

        // --reset-password runs with Host's settings, i.e. with authentication on, against the
        // shared database.
        var (exitCode, output) = await UsersFixture.RunStartOptionAsync(fixture.Host, "--reset-password", "ivan");
        Assert.Equal(0, exitCode);
        // The new password is taken from the printed line, the same way the fixture reads the
        // first account's password.
        var password = Regex.Match(output, "'ivan' was changed. Password: (\\S+)").Groups[1].Value;
        Assert.False((await LoginAsync(Client(fixture.Host), "ivan", "Ivan-Old-1")).GetProperty("success").GetBoolean());
        Assert.True((await LoginAsync(Client(fixture.Host), "ivan", password)).GetProperty("success").GetBoolean());

        // An unknown user name makes the option end with exit code 1.
        Assert.Equal(1, (await UsersFixture.RunStartOptionAsync(fixture.Host, "--reset-password", "nobody")).ExitCode);
    }

    [Fact]
    public async Task AddedUser_DisabledCannotSignIn_EnabledAgainCan()
    {
        var admin = await SignedInAsync(UsersFixture.AdminName, fixture.AdminPassword);
        var bobId = await AddUserAsync(admin, "bob", "Bob-Pass-1", fixture.AdminRoleId);

        var listed = await admin.GetAsync(Users);
        // The name is matched with its quotes, so it must appear as a JSON string value in the
        // listing.
        Assert.Contains("\"bob\"", await listed.Content.ReadAsStringAsync());

        Assert.Equal(HttpStatusCode.OK, (await admin.PostAsync($"{Users}/{bobId}/disable", null)).StatusCode);
        var refused = await LoginAsync(Client(fixture.Host), "bob", "Bob-Pass-1");
        Assert.False(refused.GetProperty("success").GetBoolean());
        // The refusal names the reason, unlike the generic message for a wrong password.
        Assert.Equal("User is disabled.", refused.GetProperty("errorSummary").GetString());

        Assert.Equal(HttpStatusCode.OK, (await admin.PostAsync($"{Users}/{bobId}/enable", null)).StatusCode);
        Assert.True((await LoginAsync(Client(fixture.Host), "bob", "Bob-Pass-1")).GetProperty("success").GetBoolean());

        // Nobody disables or deletes their own account.
        var adminId = (await JsonOf(await admin.GetAsync(Users + "/getCurrentUserDetails"))).GetProperty("data").GetProperty("id").GetInt64();
        // The caller's own id, read from getCurrentUserDetails, is refused for disable, and on the
        // next line for delete, with 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await admin.PostAsync($"{Users}/{adminId}/disable", null)).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await admin.PostAsync($"{Users}/{adminId}/delete", null)).StatusCode);
    }

    [Fact]
    public async Task UpdateUser_ChangeTheirPassword_ThenDelete()
    {
        var admin = await SignedInAsync(UsersFixture.AdminName, fixture.AdminPassword);
        var daveId = await AddUserAsync(admin, "dave", "Dave-Pass-1", fixture.AdminRoleId);

        // The update body carries neither a user name nor a password; only name, email, status and
        // roles are sent.
        var updated = await admin.PostAsJsonAsync($"{Users}/{daveId}/update", new { name = "Dave Renamed", email = "dave@example.test", status = UserStatus.Enabled, roles = new[] { fixture.AdminRoleId } });
        Assert.Equal(HttpStatusCode.OK, updated.StatusCode);
        var dave = (await JsonOf(await admin.GetAsync($"{Users}/{daveId}"))).GetProperty("data");
        Assert.Equal("Dave Renamed", dave.GetProperty("name").GetString());
        // The record belongs to dave, not to the signed-in admin, so the flag is false.
        Assert.False(dave.GetProperty("isTheLoggedInUser").GetBoolean());

        // Unlike changeMyPassword, the admin sets the new password without giving the current one.
        Assert.Equal(HttpStatusCode.OK, (await admin.PostAsJsonAsync($"{Users}/{daveId}/changePassword", new { password = "Dave-New-1" })).StatusCode);
        Assert.True((await LoginAsync(Client(fixture.Host), "dave", "Dave-New-1")).GetProperty("success").GetBoolean());

        Assert.Equal(HttpStatusCode.OK, (await admin.PostAsync($"{Users}/{daveId}/delete", null)).StatusCode);
        // Once deleted, reading the user by id answers 404.
        Assert.Equal(HttpStatusCode.NotFound, (await admin.GetAsync($"{Users}/{daveId}")).StatusCode);
    }

    [Fact]
    public async Task AddUser_RefusesATakenUserNameOrEmail()
    {
        var admin = await SignedInAsync(UsersFixture.AdminName, fixture.AdminPassword);

        var sameName = await admin.PostAsJsonAsync(Users + "/add", new { userName = UsersFixture.AdminName, email = "other@example.test", password = "Pw-123456", status = UserStatus.Enabled, roles = new[] { fixture.AdminRoleId } });
        Assert.Equal(HttpStatusCode.BadRequest, sameName.StatusCode);
        // The message is compared exactly, including its wording and capitalisation.
        Assert.Equal("Username: admin already Exist.", (await JsonOf(sameName)).GetProperty("errorSummary").GetString());

        await AddUserAsync(admin, "grace", "Grace-Pw-1", fixture.AdminRoleId);
        // grace's email is reused with a new user name. This checks the email uniqueness on its
        // own, apart from the name.
        var sameEmail = await admin.PostAsJsonAsync(Users + "/add", new { userName = "erin", email = "grace@example.test", password = "Pw-123456", status = UserStatus.Enabled, roles = new[] { fixture.AdminRoleId } });
        Assert.Equal(HttpStatusCode.BadRequest, sameEmail.StatusCode);
        Assert.Equal("Provided Email has been used before, please use a unique email address.", (await JsonOf(sameEmail)).GetProperty("errorSummary").GetString());
    }

    [Fact]
    public async Task UserWithoutTheRole_IsDeniedThePolicy_ButReadsOwnDetails()
    {
        var admin = await SignedInAsync(UsersFixture.AdminName, fixture.AdminPassword);
        // No role ids are passed, so frank is added with an empty role list.
        await AddUserAsync(admin, "frank", "Frank-Pass-1");
        // A later start (here its --reset-password option) does not hand him the Admin role.
        var output = (await UsersFixture.RunStartOptionAsync(fixture.Host, "--reset-password", "frank")).Output;
        // frank signs in with the password printed by the reset, not the one given at the add.
        var frank = await SignedInAsync("frank", Regex.Match(output, "'frank' was changed. Password: (\\S+)").Groups[1].Value);

        // 403 rather than 401: he is authenticated but lacks the policy for the user listing and
        // the roles listing.
        Assert.Equal(HttpStatusCode.Forbidden, (await frank.GetAsync(Users)).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await frank.GetAsync(Users + "/getRolesAndPermissions")).StatusCode);
        // Reading his own details needs only a sign-in, not a role.
        Assert.Equal(HttpStatusCode.OK, (await frank.GetAsync(Users + "/getCurrentUserDetails")).StatusCode);
    }

    [Fact]
    public async Task RolesAndPermissions_AreListed_CustomRolesNeedAnEnterpriseLicence()
    {
        var admin = await SignedInAsync(UsersFixture.AdminName, fixture.AdminPassword);

        var listing = (await JsonOf(await admin.GetAsync(Users + "/getRolesAndPermissions"))).GetProperty("data");
        var roles = listing.GetProperty("roles").EnumerateArray().ToList();
        // Sorting both sides compares the role names as sets. The installation lists exactly the
        // built-in roles.
        Assert.Equal(BuiltInRolesList.AllBuiltInRolesList.Select(r => r.Name).Order(), roles.Select(r => r.GetProperty("name").GetString()).Order());
        Assert.NotEmpty(listing.GetProperty("availablePermissions").EnumerateArray());

        var addRole = await admin.PostAsJsonAsync(Users + "/addRole", new { name = "Custom", description = "d", permissions = new[] { new { name = "Users.View" } } });
        var addRoleBody = await JsonOf(addRole);
        Assert.Equal(HttpStatusCode.BadRequest, addRole.StatusCode);
        // StartsWith because the refusal message goes on after this prefix.
        Assert.StartsWith("Role Based Access Control (RBAC) feature is not available for your license", addRoleBody.GetProperty("errorSummary").GetString());

        // Without that licence a user gets no built-in role but Admin either.
        var analystId = roles.Single(r => r.GetProperty("name").GetString() == BuiltInRolesList.Analyst.Name).GetProperty("id").GetInt64();
        // The Analyst id comes from the listing above; the add is refused for the role alone.
        var analyst = await admin.PostAsJsonAsync(Users + "/add", new { userName = "gina", password = "Gina-Pass-1", status = UserStatus.Enabled, roles = new[] { analystId } });
        Assert.Equal(HttpStatusCode.BadRequest, analyst.StatusCode);
        Assert.StartsWith("License Error, User can't add a user with a role other than the default admin role", (await JsonOf(analyst)).GetProperty("errorSummary").GetString());
    }

    [Fact]
    public async Task LicenceGate_WithoutAKey_GatedPathsAnswer402_ExemptPathsPass()
    {
        var admin = await SignedInAsync(UsersFixture.AdminName, fixture.AdminPassword);

        var api = await admin.GetAsync("/api/v1/Settings/feeds");
        Assert.Equal(HttpStatusCode.PaymentRequired, api.StatusCode);
        var body = await JsonOf(api);
        // The body's statusCode holds ResponseStatus.InvalidLicense as a number, apart from the
        // HTTP status 402.
        Assert.Equal((int)ResponseStatus.InvalidLicense, body.GetProperty("statusCode").GetInt32());
        Assert.Equal("No license key configured. Please activate your license.", body.GetProperty("errorSummary").GetString());

        var export = await admin.GetAsync("/exports/some-export");
        Assert.Equal(HttpStatusCode.PaymentRequired, export.StatusCode);
        // Outside the JSON API the gate answers in plain text, the licence error prefixed by a
        // "#BrameRix license error:" line start.
        Assert.Equal("#BrameRix license error: No license key configured. Please activate your license.", await export.Content.ReadAsStringAsync());
        Assert.Equal(HttpStatusCode.PaymentRequired, (await admin.GetAsync("/integration/v1/anything")).StatusCode);

        // The licence paths of the settings are exempt only for their own method.
        Assert.NotEqual(HttpStatusCode.PaymentRequired, (await admin.GetAsync("/api/v1/Settings/getLicenseDetails")).StatusCode);
        Assert.NotEqual(HttpStatusCode.PaymentRequired, (await admin.GetAsync("/api/v1/Settings/revalidateLicense")).StatusCode);
        Assert.NotEqual(HttpStatusCode.PaymentRequired, (await admin.PostAsJsonAsync("/api/v1/Settings/updateLicenseKey", new { licenseKey = "x" })).StatusCode);
        // The same path with GET is still gated, so the exemption holds only for the POST that
        // updates the key.
        Assert.Equal(HttpStatusCode.PaymentRequired, (await admin.GetAsync("/api/v1/Settings/updateLicenseKey")).StatusCode);
    }

    [Fact]
    public async Task InvalidLicenceKeys_AreRefused_AndNothingIsStored()
    {
        // The start's --set-license-key option, on the fixture's database. The key is well formed,
        // with the claims of an Enterprise licence, but not signed by the vendor's key.
        Assert.Equal(1, (await UsersFixture.RunStartOptionAsync(fixture.Host, "--set-license-key", TokenSignedByAnotherKey())).ExitCode);

        await using var scope = fixture.Host.Scope();
        var licenseService = scope.ServiceProvider.GetRequiredService<ILicenseService>();
        // A string that is not a token at all is refused with InvalidLicense, without an
        // exception.
        var malformed = await licenseService.SaveLicenseKeyAsync("not-a-licence-key");
        Assert.False(malformed.Success);
        Assert.Equal(ResponseStatus.InvalidLicense, malformed.StatusCode);

        var context = scope.ServiceProvider.GetRequiredService<BrameRixContext>();
        // Neither attempt, the signed-by-another-key one through the start option nor the
        // malformed one, left a key row in Settings.
        Assert.False(await context.Settings.AnyAsync(s => s.Group == SettingsGroups.License && s.Name == SettingNames.License.Key));
        var state = scope.ServiceProvider.GetRequiredService<ILicenseState>();
        // With nothing stored, the state is unconfigured and no Enterprise licence is reported.
        Assert.False(state.IsConfigured);
        Assert.False(licenseService.IsEnterpriseLicense());
    }

    [Fact]
    public async Task StoredKeyThatFailsTheCheck_IsLoadedAsInvalid_AndTheGateAnswersItsError()
    {
        // A separate host with a fresh database, so the stored bad key never reaches the fixture's
        // shared database. The using drops it at the end.
        using var host = new TestHost();
        await host.StartAsync();
        await using (var scope = host.Scope())
        {
            // The row as SaveLicenseKeyAsync would store it, holding a key the check refuses.
            var context = scope.ServiceProvider.GetRequiredService<BrameRixContext>();
            // The row is written straight through the context, bypassing the check that
            // SaveLicenseKeyAsync would apply.
            context.Settings.Add(new Setting { Group = SettingsGroups.License, Name = SettingNames.License.Key, Value = TokenSignedByAnotherKey(), CreatedAt = DateTime.UtcNow, UpdatedAt = DateTime.UtcNow });
            await context.SaveChangesAsync();

            // After the stored key is validated, ILicenseState reports it as configured but
            // invalid.
            var validation = await scope.ServiceProvider.GetRequiredService<ILicenseService>().LicenseIsValidAsync();
            Assert.False(validation.Success);
            var state = scope.ServiceProvider.GetRequiredService<ILicenseState>();
            Assert.True(state.IsConfigured);
            Assert.False(state.IsValid);
        }

        // The request has no sign-in. The gate still answers 402 with the check's error, in JSON
        // for this path.
        var gated = await host.CreateClient().GetAsync("/integration/v1/anything");
        Assert.Equal(HttpStatusCode.PaymentRequired, gated.StatusCode);
        Assert.Equal("License Error, Invalid Signature.", (await JsonOf(gated)).GetProperty("errorSummary").GetString());
    }

    /// <summary>
    /// An ES256 token with licence claims, signed by a key made here, so the public key in the
    /// code refuses it.
    /// </summary>
    private static string TokenSignedByAnotherKey()
    {
        // A fresh P-256 key per call, disposed when the method returns. Its public half appears
        // nowhere else, so no key the program holds can verify the signature.
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        // The validity window runs from a day ago to thirty days ahead, so the time checks pass
        // and only the signature is left to fail.
        var token = new JwtSecurityToken(
            claims:
            [
                new Claim("LicenseId", "test"), new Claim("ClientName", "test"), new Claim("Clusters", "10"),
                new Claim("Servers", "10"), new Claim("Users", "10"), new Claim("AwsRegions", "1"), new Claim("LicenseType", "3")
            ],
            notBefore: DateTime.UtcNow.AddDays(-1),
            expires: DateTime.UtcNow.AddDays(30),
            signingCredentials: new SigningCredentials(new ECDsaSecurityKey(key), SecurityAlgorithms.EcdsaSha256));
        // WriteToken gives the compact header.payload.signature form, passed to the start option
        // or stored as the key value.
        return new JwtSecurityTokenHandler().WriteToken(token);
    }
}
