/*
 * Runs SharedAuthService against a real database file for each test instance; the constructor
 * builds the file from Schema.sql and Dispose deletes it. xUnit makes a new instance for every
 * test, so no test sees another's data. Tests set up state either through the service or through
 * Exec, which writes tables directly as an administrator would. They then assert on login
 * statuses, session validation, permissions and password changes. TokenAsync logs in the user that
 * UserAsync creates, so it must be called after UserAsync.
 */
using System.Security.Cryptography;
using System.Text;
using Microsoft.Data.SqlClient;
using SharedAuth;
using SharedAuth.Models;
using Xunit;

namespace SharedAuth.Tests;

// Each test runs on a fresh database file made from Schema.sql through the SQL Server stand-in.
public class SharedAuthServiceTests : IDisposable
{
    private const string Email = "jana@example.com";
    private const string Password = "Heslo123";

    /// <summary>
    /// The N format gives 32 hex digits with no hyphens, a different file name for each instance.
    /// </summary>
    private readonly string _db = Path.Combine(Path.GetTempPath(), $"shared-auth-{Guid.NewGuid():N}.db");
    private readonly string _cs;
    private readonly SharedAuthService _auth;

    public SharedAuthServiceTests()
    {
        // With pooling off, closing a connection releases the file, so Dispose can delete it.
        _cs = $"Data Source={_db};Pooling=False";
        // Exec reads _cs, so _cs must be set first, and the schema has to exist before the service
        // touches any table.
        Exec(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Schema.sql")));
        // Cost 4 is the lowest BCrypt allows: 2^4 = 16 rounds against 4096 at the default 12,
        // which keeps each hash fast.
        _auth = new SharedAuthService(new AuthConfig { ConnectionString = _cs, AppCode = "TEST", BCryptWorkFactor = 4 });
    }

    public void Dispose() => File.Delete(_db);

    // What an administrator writes straight into the tables.
    private object? Exec(string sql, params (string Name, object Value)[] args)
    {
        // Each call opens and disposes its own connection; ExecuteScalar gives the first column of
        // the first row, or null for statements like INSERT and UPDATE that return no rows.
        using var conn = new SqlConnection(_cs);
        conn.Open();
        using var cmd = new SqlCommand(sql, conn);
        foreach (var (name, value) in args) cmd.Parameters.AddWithValue(name, value);
        return cmd.ExecuteScalar();
    }

    private async Task<Guid> UserAsync(bool isAdmin = false, bool requirePasswordChange = false) =>
        await _auth.CreateUserAsync(Email, "Jana", "Novakova", Password, isAdmin, requirePasswordChange);

    /// <summary>
    /// Token! assumes the login succeeds; a user created with requirePasswordChange gets no token.
    /// </summary>
    private async Task<string> TokenAsync() => (await _auth.LoginAsync(Email, Password)).Token!;

    [Fact]
    public async Task Login_Succeeds_AndTheTokenValidates()
    {
        var id = await UserAsync();

        var login = await _auth.LoginAsync(Email, Password);

        Assert.Equal(LoginStatus.Success, login.Status);
        var session = await _auth.ValidateSessionAsync(login.Token!);
        Assert.NotNull(session);
        Assert.Equal(id, session.User.Id);
        Assert.Equal("TEST", session.AppCode);
    }

    [Fact]
    public async Task Login_Refuses_UnknownWrongBlockedInactiveDisabledAppAndDeny()
    {
        var id = await UserAsync();
        // An unknown email and a wrong password give the same status.
        Assert.Equal(LoginStatus.InvalidCredentials, (await _auth.LoginAsync("nikdo@example.com", Password)).Status);
        Assert.Equal(LoginStatus.InvalidCredentials, (await _auth.LoginAsync(Email, "spatne")).Status);

        // An access row with IsEnabled 0 refuses this user even though no app row exists yet.
        Exec("INSERT INTO dbo.UserAppAccess (UserId, AppCode, IsEnabled) VALUES (@u, 'TEST', 0)", ("@u", id));
        Assert.Equal(LoginStatus.UserHasNoAppAccess, (await _auth.LoginAsync(Email, Password)).Status);

        // Each step below adds one more obstacle and keeps the earlier ones, so the expected
        // statuses fix the precedence: blocked before inactive, before a disabled app, before no
        // app access.
        Exec("INSERT INTO dbo.AppRegistry (AppCode, IsEnabled) VALUES ('TEST', 0)");
        Assert.Equal(LoginStatus.AppDisabled, (await _auth.LoginAsync(Email, Password)).Status);

        Exec("UPDATE dbo.Users SET IsActive = 0");
        Assert.Equal(LoginStatus.UserInactive, (await _auth.LoginAsync(Email, Password)).Status);

        Exec("UPDATE dbo.Users SET IsBlocked = 1, BlockedReason = 'dluzne faktury'");
        var blocked = await _auth.LoginAsync(Email, Password);
        Assert.Equal(LoginStatus.UserBlocked, blocked.Status);
        // The blocked reason comes back as the result's Message.
        Assert.Equal("dluzne faktury", blocked.Message);
    }

    [Fact]
    public async Task Login_AllowsAnEnabledAppAndAnAllowRow()
    {
        var id = await UserAsync();
        // Login_Succeeds already covers having no rows at all; here enabled rows in both tables
        // must also let the user in.
        Exec("INSERT INTO dbo.AppRegistry (AppCode, IsEnabled) VALUES ('TEST', 1)");
        Exec("INSERT INTO dbo.UserAppAccess (UserId, AppCode, IsEnabled) VALUES (@u, 'TEST', 1)", ("@u", id));

        Assert.Equal(LoginStatus.Success, (await _auth.LoginAsync(Email, Password)).Status);
    }

    [Fact]
    public async Task Login_RequirePasswordChange_GivesNoToken()
    {
        await UserAsync(requirePasswordChange: true);

        var login = await _auth.LoginAsync(Email, Password);

        // The password was right, yet no token is issued, while User is still filled in.
        Assert.Equal(LoginStatus.RequirePasswordChange, login.Status);
        Assert.Null(login.Token);
        Assert.Equal(Email, login.User!.Email);
    }

    [Fact]
    public async Task Login_WithALegacySha256Hash_RehashesToBcrypt()
    {
        var id = await UserAsync();
        // The hex is lowercase, while PasswordHasher compares uppercase hex ignoring case, so the
        // stored hash still matches.
        var legacy = Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(Password)));
        Exec("UPDATE dbo.Users SET PasswordHash = @h", ("@h", legacy));

        Assert.Equal(LoginStatus.Success, (await _auth.LoginAsync(Email, Password)).Status);

        var hash = (string)Exec("SELECT PasswordHash FROM dbo.Users WHERE Id = @u", ("@u", id))!;
        // A $2 prefix shows the login replaced the SHA-256 hex with a BCrypt hash, and the second
        // login checks it through BCrypt.
        Assert.StartsWith("$2", hash);
        Assert.Equal(LoginStatus.Success, (await _auth.LoginAsync(Email, Password)).Status);
    }

    [Fact]
    public async Task ValidateSession_SlidesExpiresAtForward()
    {
        await UserAsync();
        var token = await TokenAsync();
        // With five minutes left, any later expiry must come from validation sliding it forward.
        Exec("UPDATE dbo.Session SET ExpiresAt = @e", ("@e", DateTime.UtcNow.AddMinutes(5)));

        var session = await _auth.ValidateSessionAsync(token);

        // Seven hours rather than the 8-hour default leaves slack for time that passes during the
        // test.
        Assert.True(session!.ExpiresAt > DateTime.UtcNow.AddHours(7));
        // With touchActivity false the expiry does not slide again, so equal values show the slid
        // expiry was stored and not just returned.
        var stored = await _auth.ValidateSessionAsync(token, touchActivity: false);
        Assert.Equal(session.ExpiresAt, stored!.ExpiresAt);
    }

    [Fact]
    public async Task ValidateSession_IsNullForRevokedExpiredOtherAppAndBlockedUser()
    {
        await UserAsync();
        // A second service on the same database with app code JINA; its token must not validate
        // under TEST.
        var other = new SharedAuthService(new AuthConfig { ConnectionString = _cs, AppCode = "JINA", BCryptWorkFactor = 4 });
        var otherApp = (await other.LoginAsync(Email, Password)).Token!;
        var revoked = await TokenAsync();
        var expired = await TokenAsync();
        var blocked = await TokenAsync();
        // The three TEST tokens come from separate logins, so each UPDATE filtered by Token
        // changes only one session.
        Exec("UPDATE dbo.Session SET IsRevoked = 1 WHERE Token = @t", ("@t", revoked));
        Exec("UPDATE dbo.Session SET ExpiresAt = @e WHERE Token = @t", ("@e", DateTime.UtcNow.AddMinutes(-1)), ("@t", expired));

        Assert.Null(await _auth.ValidateSessionAsync(revoked));
        Assert.Null(await _auth.ValidateSessionAsync(expired));
        Assert.Null(await _auth.ValidateSessionAsync(otherApp));
        Assert.NotNull(await _auth.ValidateSessionAsync(blocked));
        // Blocking the user after login makes an existing, otherwise valid token fail, so the
        // user's state is checked at validation.
        Exec("UPDATE dbo.Users SET IsBlocked = 1");
        Assert.Null(await _auth.ValidateSessionAsync(blocked));
    }

    [Fact]
    public async Task Logout_RevokesTheToken()
    {
        await UserAsync();
        var token = await TokenAsync();

        await _auth.LogoutAsync(token);

        Assert.Null(await _auth.ValidateSessionAsync(token));
    }

    [Fact]
    public async Task SetFirma_IsSeenOnTheSessionUser()
    {
        var id = await UserAsync();
        var token = await TokenAsync();
        var company = Guid.NewGuid();

        await _auth.SetFirmaAsync(id, company, 2026, "POHODA_2026");

        var user = (await _auth.ValidateSessionAsync(token))!.User;
        Assert.Equal(company, user.SelectedCompanyId);
        Assert.Equal(2026, user.SelectedYear);
        Assert.Equal("POHODA_2026", user.SelectedPohodaDatabase);
    }

    /// <summary>
    /// flags holds four '0' or '1' characters in the order Read, Write, Delete, Export, so "0100"
    /// grants only CanWrite; a null expiry is sent as DBNull.Value, which stores SQL NULL, and Year
    /// is always 2026.
    /// </summary>
    private void Grant(Guid user, Guid company, string flags, bool isBlocked = false, DateTime? expiresAt = null) =>
        Exec(@"INSERT INTO dbo.UserPermissions (UserId, CompanyId, Year, CanRead, CanWrite, CanDelete, CanExport, IsBlocked, ExpiresAt)
VALUES (@u, @c, 2026, @r, @w, @d, @x, @b, @e)",
            ("@u", user), ("@c", company), ("@r", flags[0] == '1'), ("@w", flags[1] == '1'), ("@d", flags[2] == '1'),
            ("@x", flags[3] == '1'), ("@b", isBlocked), ("@e", (object?)expiresAt ?? DBNull.Value));

    [Fact]
    public async Task HasPermission_AdminNeedsNoRow()
    {
        var id = await UserAsync(isAdmin: true);

        // An admin passes even for a random company with no permission row.
        Assert.True(await _auth.HasPermissionAsync(id, Guid.NewGuid(), 2026, AuthAction.Delete));
    }

    [Fact]
    public async Task HasPermission_EachActionFollowsItsOwnFlag()
    {
        var id = await UserAsync();
        var actions = new[] { AuthAction.Read, AuthAction.Write, AuthAction.Delete, AuthAction.Export };
        for (var i = 0; i < actions.Length; i++)
        {
            var company = Guid.NewGuid();
            // For i = 2 this builds "00" + "1" + "0" = "0010", which grants only CanDelete; a new
            // company each round keeps the rows apart.
            Grant(id, company, new string('0', i) + "1" + new string('0', 3 - i));
            foreach (var action in actions)
                Assert.Equal(action == actions[i], await _auth.HasPermissionAsync(id, company, 2026, action));
        }
    }

    [Fact]
    public async Task HasPermission_IsFalseForBlockedExpiredOrMissingRow()
    {
        var id = await UserAsync();
        Guid blocked = Guid.NewGuid(), expired = Guid.NewGuid(), future = Guid.NewGuid();
        Grant(id, blocked, "1111", isBlocked: true);
        Grant(id, expired, "1111", expiresAt: DateTime.UtcNow.AddMinutes(-1));
        Grant(id, future, "1111", expiresAt: DateTime.UtcNow.AddDays(1));

        Assert.False(await _auth.HasPermissionAsync(id, blocked, 2026, AuthAction.Read));
        Assert.False(await _auth.HasPermissionAsync(id, expired, 2026, AuthAction.Read));
        // The row is for 2026, so asking about 2025 finds none and fails even though the row has
        // not expired.
        Assert.False(await _auth.HasPermissionAsync(id, future, 2025, AuthAction.Read));
        Assert.True(await _auth.HasPermissionAsync(id, future, 2026, AuthAction.Read));
    }

    [Fact]
    public async Task CreateUser_ThenChangePassword_OnlyTheNewOneLogsIn_AndTheFlagIsCleared()
    {
        var id = await UserAsync(requirePasswordChange: true);

        await _auth.ChangePasswordAsync(id, "NoveHeslo456");

        // Success for the new password, rather than RequirePasswordChange, shows the flag set at
        // creation was cleared.
        Assert.Equal(LoginStatus.InvalidCredentials, (await _auth.LoginAsync(Email, Password)).Status);
        Assert.Equal(LoginStatus.Success, (await _auth.LoginAsync(Email, "NoveHeslo456")).Status);
    }

    [Fact]
    public void Constructor_RefusesAConfigWithoutAppCode()
    {
        // AppCode defaults to an empty string, and the constructor refuses a config that leaves it
        // unset.
        Assert.Throws<ArgumentException>(() => new SharedAuthService(new AuthConfig { ConnectionString = _cs }));
    }
}
