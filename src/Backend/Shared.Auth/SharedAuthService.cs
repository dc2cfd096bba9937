/*
 * Checks user logins against SQL Server tables and manages login sessions tied to one app code.
 * Every public async method that reaches the database opens its own connection through OpenAsync
 * and disposes it when it returns. The private static helpers run on the connection they are
 * given, so LoginAsync does all its steps over one connection: user lookup, password check,
 * optional rehash, app and per-user access checks, then session insert and last-login update.
 * Sessions are keyed by the configured AppCode: login writes it and validation filters on it, so a
 * token issued under another app code never validates here.
 */
using System.Data;
using System.Security.Cryptography;
using Microsoft.Data.SqlClient;
using SharedAuth.Models;

namespace SharedAuth;

/// <summary>
/// Sdilena auth vstupni bod, na ktery se napojuje kazda appka.
/// Zapouzdruje login (heslo + AppRegistry/UserAppAccess enforcement + IsBlocked),
/// session CRUD (vznik, validace, revokace) a helpery pro SetFirma / HasPermission.
/// </summary>
public class SharedAuthService
{
    private readonly AuthConfig _cfg;

    public SharedAuthService(AuthConfig cfg)
    {
        _cfg = cfg ?? throw new ArgumentNullException(nameof(cfg));
        // AppCode is checked here because every session insert and session lookup uses it. A blank
        // value would make sessions that no real app code could match.
        if (string.IsNullOrWhiteSpace(_cfg.AppCode))
            throw new ArgumentException("AuthConfig.AppCode must be set", nameof(cfg));
    }

    public AuthConfig Config => _cfg;

    /// <summary>
    /// Login. Validuje heslo, IsBlocked, IsActive, AppRegistry (app existuje a je povolena),
    /// UserAppAccess (uzivatel nema explicitni DENY), a vlozi session do dbo.Session s AppCode = _cfg.AppCode.
    /// </summary>
    public async Task<LoginResult> LoginAsync(string email, string password,
        string? ipAddress = null, string? userAgent = null, CancellationToken ct = default)
    {
        // Blank input gets the same InvalidCredentials status as an unknown email or a wrong
        // password, so callers cannot tell these cases apart.
        if (string.IsNullOrWhiteSpace(email) || string.IsNullOrWhiteSpace(password))
            return LoginResult.Fail(LoginStatus.InvalidCredentials);

        await using var conn = await OpenAsync(ct);

        var user = await LoadUserByEmailAsync(conn, email, ct);
        if (user == null) return LoginResult.Fail(LoginStatus.InvalidCredentials);
        // Blocked and inactive accounts are reported before the password is verified, so these
        // statuses come back whatever password was given.
        if (user.IsBlocked) return LoginResult.Fail(LoginStatus.UserBlocked, user.BlockedReason);
        if (!user.IsActive) return LoginResult.Fail(LoginStatus.UserInactive);

        // The hash is read by a separate query so that AuthUser never holds it. A missing row or a
        // NULL column gives null, which fails as InvalidCredentials.
        var hash = await GetPasswordHashAsync(conn, user.Id, ct);
        if (hash == null || !PasswordHasher.Verify(password, hash))
            return LoginResult.Fail(LoginStatus.InvalidCredentials);

        // Legacy hash -> transparentni rehash na BCrypt
        if (_cfg.AutoRehashLegacyOnLogin && PasswordHasher.IsLegacy(hash))
        {
            // The rehash runs right after a successful verify and before the app checks. It is
            // saved even if login then fails with AppDisabled or UserHasNoAppAccess.
            var newHash = PasswordHasher.Hash(password, _cfg.BCryptWorkFactor);
            await SetPasswordHashAsync(conn, user.Id, newHash, ct);
        }

        // AppRegistry: app musi existovat a byt povolena
        if (!await IsAppEnabledAsync(conn, _cfg.AppCode, ct))
            return LoginResult.Fail(LoginStatus.AppDisabled, $"App '{_cfg.AppCode}' is disabled in AppRegistry");

        // UserAppAccess: explicit ALLOW/DENY; pokud zaznam chybi, pristup je povolen
        var accessRow = await GetUserAppAccessAsync(conn, user.Id, _cfg.AppCode, ct);
        // Three states: no row (null) and true both allow, and only an explicit false denies.
        if (accessRow.HasValue && !accessRow.Value)
            return LoginResult.Fail(LoginStatus.UserHasNoAppAccess, $"User has no access to app '{_cfg.AppCode}'");

        // The user is returned without a token. No session row is created and LastLoginAt is not
        // updated, so the caller must finish the password change and log in again.
        if (user.RequirePasswordChange)
            return new LoginResult { Status = LoginStatus.RequirePasswordChange, User = user };

        // Expiry is in UTC. For example, with SessionTtlHours = 8 a login at 10:00 UTC expires at
        // 18:00 UTC until ValidateSessionAsync extends it.
        var expiresAt = DateTime.UtcNow.AddHours(_cfg.SessionTtlHours);
        var token = GenerateToken();
        // The session insert and the last-login update are separate statements with no transaction
        // around them.
        await InsertSessionAsync(conn, token, user.Id, _cfg.AppCode, ipAddress, userAgent, expiresAt, ct);
        await UpdateLastLoginAsync(conn, user.Id, ct);

        return LoginResult.Ok(token, user, expiresAt);
    }

    /// <summary>
    /// Validuje session token. Vraci AuthSession s navazanym uzivatelem, nebo null pri expired/revoked nebo session jine appky.
    /// </summary>
    public async Task<AuthSession?> ValidateSessionAsync(string token, bool touchActivity = true,
        CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(token)) return null;

        await using var conn = await OpenAsync(ct);
        // The join returns the user's current flags with the session. The AppCode filter makes a
        // token from another app code come back as no row, and so as null.
        await using var cmd = new SqlCommand(@"
SELECT s.Token, s.UserId, s.AppCode, s.IpAddress, s.UserAgent, s.CreatedAt, s.LastActivityAt, s.ExpiresAt, s.IsRevoked,
       u.Id, u.Email, u.FirstName, u.LastName, u.IsActive, u.IsAdmin, u.IsBlocked, u.BlockedReason,
       u.RequirePasswordChange, u.TwoFactorEnabled, u.TwoFactorBypassOnce,
       u.SelectedCompanyId, u.SelectedYear, u.SelectedPohodaDatabase
FROM dbo.Session s
INNER JOIN dbo.Users u ON u.Id = s.UserId
WHERE s.Token = @token AND s.AppCode = @app", conn);
        cmd.Parameters.AddWithValue("@token", token);
        cmd.Parameters.AddWithValue("@app", _cfg.AppCode);

        AuthSession? session = null;
        await using (var r = await cmd.ExecuteReaderAsync(ct))
        {
            if (await r.ReadAsync(ct))
            {
                // Columns are read by position, so this order must match the SELECT list exactly.
                // Reordering either one shifts every later field.
                session = new AuthSession
                {
                    Token = r.GetString(0),
                    UserId = r.GetGuid(1),
                    AppCode = r.GetString(2),
                    IpAddress = r.IsDBNull(3) ? null : r.GetString(3),
                    UserAgent = r.IsDBNull(4) ? null : r.GetString(4),
                    CreatedAt = r.GetDateTime(5),
                    LastActivityAt = r.GetDateTime(6),
                    ExpiresAt = r.GetDateTime(7),
                    IsRevoked = r.GetBoolean(8),
                    User = new AuthUser
                    {
                        Id = r.GetGuid(9),
                        Email = r.GetString(10),
                        FirstName = r.GetString(11),
                        LastName = r.GetString(12),
                        IsActive = r.GetBoolean(13),
                        IsAdmin = r.GetBoolean(14),
                        IsBlocked = r.GetBoolean(15),
                        BlockedReason = r.IsDBNull(16) ? null : r.GetString(16),
                        RequirePasswordChange = r.GetBoolean(17),
                        TwoFactorEnabled = r.GetBoolean(18),
                        TwoFactorBypassOnce = r.GetBoolean(19),
                        SelectedCompanyId = r.IsDBNull(20) ? null : r.GetGuid(20),
                        SelectedYear = r.IsDBNull(21) ? null : r.GetInt32(21),
                        SelectedPohodaDatabase = r.IsDBNull(22) ? null : r.GetString(22)
                    }
                };
            }
        }

        if (session == null) return null;
        // AuthSession.IsValid judges the stored row before anything is written, so a session it
        // rejects is never extended.
        if (!session.IsValid) return null;
        // The user's state is checked again on each call, so blocking or deactivating an account
        // stops existing sessions at once, even though their rows stay unrevoked.
        if (session.User.IsBlocked || !session.User.IsActive) return null;

        // Sliding expiry. With an 8-hour TTL, a session due to expire at 18:00 that is validated
        // at 17:59 now expires at 01:59 the next day. Pass touchActivity = false for checks that
        // must not extend the session.
        if (touchActivity)
        {
            // Idle timeout reset: kazda aktivita prodluzuje TTL o SessionTtlHours hodin.
            var newExpires = DateTime.UtcNow.AddHours(_cfg.SessionTtlHours);
            // The database stamps LastActivityAt with the SQL Server clock, while the object below
            // gets the app server clock, so the two can differ slightly.
            await using var tcmd = new SqlCommand(@"
UPDATE dbo.Session
SET LastActivityAt = SYSUTCDATETIME(), ExpiresAt = @exp
WHERE Token = @token", conn);
            // The update matches on the token only. That is enough here because the SELECT above
            // already confirmed the token belongs to this AppCode.
            tcmd.Parameters.AddWithValue("@token", token);
            tcmd.Parameters.AddWithValue("@exp", newExpires);
            await tcmd.ExecuteNonQueryAsync(ct);
            session.LastActivityAt = DateTime.UtcNow;
            session.ExpiresAt = newExpires;
        }

        return session;
    }

    /// <summary>
    /// Logout marks the session revoked and keeps the row. The IsRevoked = 0 condition makes a
    /// repeat logout change nothing, so the first RevokedAt and reason are kept. An unknown token
    /// matches no rows and raises no error.
    /// </summary>
    public async Task LogoutAsync(string token, string? reason = null, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(token)) return;
        await using var conn = await OpenAsync(ct);
        await using var cmd = new SqlCommand(@"
UPDATE dbo.Session
SET IsRevoked = 1, RevokedAt = SYSUTCDATETIME(), RevokedReason = @r
WHERE Token = @token AND IsRevoked = 0", conn);
        cmd.Parameters.AddWithValue("@token", token);
        cmd.Parameters.AddWithValue("@r", reason ?? "logout");
        await cmd.ExecuteNonQueryAsync(ct);
    }

    /// <summary>
    /// UPDATE Users.SelectedCompanyId/SelectedYear/SelectedPohodaDatabase pro daneho uzivatele.
    /// </summary>
    public async Task SetFirmaAsync(Guid userId, Guid? companyId, int? year, string? pohodaDatabase,
        CancellationToken ct = default)
    {
        // Null arguments are written as NULL and clear the saved selection. If no user has this
        // id, no rows change and nothing reports it.
        await using var conn = await OpenAsync(ct);
        await using var cmd = new SqlCommand(@"
UPDATE dbo.Users
SET SelectedCompanyId = @cid, SelectedYear = @y, SelectedPohodaDatabase = @pdb
WHERE Id = @uid", conn);
        cmd.Parameters.AddWithValue("@uid", userId);
        cmd.Parameters.AddWithValue("@cid", (object?)companyId ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@y", (object?)year ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@pdb", (object?)pohodaDatabase ?? DBNull.Value);
        await cmd.ExecuteNonQueryAsync(ct);
    }

    /// <summary>
    /// Guard opravneni - kontroluje admin / Can* / IsBlocked / ExpiresAt na UserPermissions.
    /// Vraci true pokud je pravo udeleno.
    /// </summary>
    public async Task<bool> HasPermissionAsync(Guid userId, Guid companyId, int year,
        AuthAction action, CancellationToken ct = default)
    {
        // Admins skip the per-company check. A missing user, a NULL value or false all give a
        // scalar that is not true, so the method falls through to the permission row.
        await using var conn = await OpenAsync(ct);

        // Admin shortcut
        await using (var cmd = new SqlCommand("SELECT IsAdmin FROM dbo.Users WHERE Id = @uid", conn))
        {
            cmd.Parameters.AddWithValue("@uid", userId);
            var v = await cmd.ExecuteScalarAsync(ct);
            if (v is true) return true;
        }

        await using var c2 = new SqlCommand(@"
SELECT CanRead, CanWrite, CanDelete, CanExport, IsBlocked, ExpiresAt
FROM dbo.UserPermissions
WHERE UserId = @uid AND CompanyId = @cid AND Year = @y", conn);
        c2.Parameters.AddWithValue("@uid", userId);
        c2.Parameters.AddWithValue("@cid", companyId);
        c2.Parameters.AddWithValue("@y", year);

        await using var r = await c2.ExecuteReaderAsync(ct);
        // With no permission row for this user, company and year, the result is deny. This is the
        // opposite default from UserAppAccess in login, where a missing row allows.
        if (!await r.ReadAsync(ct)) return false;

        if (r.GetBoolean(4)) return false; // IsBlocked
        // A NULL ExpiresAt never expires. An expiry equal to the current UTC time already counts
        // as expired.
        if (!r.IsDBNull(5) && r.GetDateTime(5) <= DateTime.UtcNow) return false; // ExpiresAt

        // Any AuthAction value not listed here is denied.
        return action switch
        {
            AuthAction.Read => r.GetBoolean(0),
            AuthAction.Write => r.GetBoolean(1),
            AuthAction.Delete => r.GetBoolean(2),
            AuthAction.Export => r.GetBoolean(3),
            _ => false
        };
    }

    /// <summary>
    /// Zalozi uzivatele - udela insert do dbo.Users a vrati id.
    /// Nikdy nevraci/udrzuje PasswordHash mimo BCrypt - heslo se hashne sem.
    /// </summary>
    public async Task<Guid> CreateUserAsync(string email, string firstName, string lastName, string password,
        bool isAdmin = false, bool requirePasswordChange = false, CancellationToken ct = default)
    {
        // The password is hashed before the connection opens, so hashing time does not hold a
        // pooled connection.
        var hash = PasswordHasher.Hash(password, _cfg.BCryptWorkFactor);
        var id = Guid.NewGuid();

        await using var conn = await OpenAsync(ct);
        // New users start active, not blocked, with two-factor off, email notifications on and
        // Telegram notifications off. Only the admin and password-change flags come from the
        // caller.
        await using var cmd = new SqlCommand(@"
INSERT INTO dbo.Users (Id, Email, FirstName, LastName, PasswordHash, IsActive, IsAdmin, IsBlocked,
    RequirePasswordChange, TwoFactorEnabled, TwoFactorBypassOnce, EmailNotificationsEnabled, TelegramNotificationsEnabled, CreatedAt)
VALUES (@id, @email, @fn, @ln, @ph, 1, @adm, 0, @rpc, 0, 0, 1, 0, SYSUTCDATETIME())", conn);
        cmd.Parameters.AddWithValue("@id", id);
        cmd.Parameters.AddWithValue("@email", email);
        cmd.Parameters.AddWithValue("@fn", firstName);
        cmd.Parameters.AddWithValue("@ln", lastName);
        cmd.Parameters.AddWithValue("@ph", hash);
        cmd.Parameters.AddWithValue("@adm", isAdmin);
        cmd.Parameters.AddWithValue("@rpc", requirePasswordChange);
        await cmd.ExecuteNonQueryAsync(ct);
        return id;
    }

    /// <summary>
    /// Reset hesla - tvrdo zahashuje nove heslo a (volitelne) clearne RequirePasswordChange.
    /// </summary>
    public async Task ChangePasswordAsync(Guid userId, string newPassword, bool clearRequireFlag = true,
        CancellationToken ct = default)
    {
        // Only null or empty is rejected, so a password made only of whitespace passes this check.
        if (string.IsNullOrEmpty(newPassword)) throw new ArgumentException("Password must not be empty");
        var hash = PasswordHasher.Hash(newPassword, _cfg.BCryptWorkFactor);
        await using var conn = await OpenAsync(ct);
        // The CASE keeps the stored RequirePasswordChange when clearRequireFlag is false. Existing
        // sessions are not revoked by this update.
        await using var cmd = new SqlCommand(@"
UPDATE dbo.Users
SET PasswordHash = @ph, RequirePasswordChange = CASE WHEN @clr = 1 THEN 0 ELSE RequirePasswordChange END
WHERE Id = @uid", conn);
        cmd.Parameters.AddWithValue("@uid", userId);
        cmd.Parameters.AddWithValue("@ph", hash);
        cmd.Parameters.AddWithValue("@clr", clearRequireFlag);
        await cmd.ExecuteNonQueryAsync(ct);
    }

    // -----------------------------------------------------------------
    // Interni metody
    // -----------------------------------------------------------------

    private async Task<SqlConnection> OpenAsync(CancellationToken ct)
    {
        // The caller owns the returned open connection and must dispose it. Every caller in this
        // class does so with await using.
        var conn = new SqlConnection(_cfg.ConnectionString);
        await conn.OpenAsync(ct);
        return conn;
    }

    /// <summary>
    /// Only the first row is read if more than one user has the same email.
    /// </summary>
    private static async Task<AuthUser?> LoadUserByEmailAsync(SqlConnection conn, string email, CancellationToken ct)
    {
        await using var cmd = new SqlCommand(@"
SELECT Id, Email, FirstName, LastName, IsActive, IsAdmin, IsBlocked, BlockedReason,
       RequirePasswordChange, TwoFactorEnabled, TwoFactorBypassOnce,
       SelectedCompanyId, SelectedYear, SelectedPohodaDatabase
FROM dbo.Users
WHERE Email = @email", conn);
        cmd.Parameters.AddWithValue("@email", email);
        await using var r = await cmd.ExecuteReaderAsync(ct);
        if (!await r.ReadAsync(ct)) return null;
        return new AuthUser
        {
            Id = r.GetGuid(0),
            Email = r.GetString(1),
            FirstName = r.GetString(2),
            LastName = r.GetString(3),
            IsActive = r.GetBoolean(4),
            IsAdmin = r.GetBoolean(5),
            IsBlocked = r.GetBoolean(6),
            BlockedReason = r.IsDBNull(7) ? null : r.GetString(7),
            RequirePasswordChange = r.GetBoolean(8),
            TwoFactorEnabled = r.GetBoolean(9),
            TwoFactorBypassOnce = r.GetBoolean(10),
            SelectedCompanyId = r.IsDBNull(11) ? null : r.GetGuid(11),
            SelectedYear = r.IsDBNull(12) ? null : r.GetInt32(12),
            SelectedPohodaDatabase = r.IsDBNull(13) ? null : r.GetString(13)
        };
    }

    private static async Task<string?> GetPasswordHashAsync(SqlConnection conn, Guid userId, CancellationToken ct)
    {
        await using var cmd = new SqlCommand("SELECT PasswordHash FROM dbo.Users WHERE Id = @id", conn);
        cmd.Parameters.AddWithValue("@id", userId);
        var obj = await cmd.ExecuteScalarAsync(ct);
        // The as cast gives null both for no row and for a DBNull value.
        return obj as string;
    }

    private static async Task SetPasswordHashAsync(SqlConnection conn, Guid userId, string hash, CancellationToken ct)
    {
        await using var cmd = new SqlCommand("UPDATE dbo.Users SET PasswordHash = @h WHERE Id = @id", conn);
        cmd.Parameters.AddWithValue("@id", userId);
        cmd.Parameters.AddWithValue("@h", hash);
        await cmd.ExecuteNonQueryAsync(ct);
    }

    private static async Task<bool> IsAppEnabledAsync(SqlConnection conn, string appCode, CancellationToken ct)
    {
        await using var cmd = new SqlCommand("SELECT IsEnabled FROM dbo.AppRegistry WHERE AppCode = @c", conn);
        cmd.Parameters.AddWithValue("@c", appCode);
        var obj = await cmd.ExecuteScalarAsync(ct);
        // A missing AppRegistry row or a NULL IsEnabled counts as enabled, so only an explicit
        // false blocks login to the app.
        if (obj is null or DBNull) return true;
        return (bool)obj;
    }

    /// <summary>
    /// Vraci bool? - null = neni zaznam v dbo.UserAppAccess (pristup se nezakazuje),
    /// true = ALLOW, false = DENY.
    /// </summary>
    private static async Task<bool?> GetUserAppAccessAsync(SqlConnection conn, Guid userId, string appCode, CancellationToken ct)
    {
        await using var cmd = new SqlCommand(@"SELECT IsEnabled FROM dbo.UserAppAccess WHERE UserId = @uid AND AppCode = @c", conn);
        cmd.Parameters.AddWithValue("@uid", userId);
        cmd.Parameters.AddWithValue("@c", appCode);
        var obj = await cmd.ExecuteScalarAsync(ct);
        if (obj is null or DBNull) return null;
        // The direct cast expects IsEnabled to come back as a bool.
        return (bool)obj;
    }

    private static async Task InsertSessionAsync(SqlConnection conn, string token, Guid userId, string appCode,
        string? ip, string? ua, DateTime expiresAt, CancellationToken ct)
    {
        await using var cmd = new SqlCommand(@"
INSERT INTO dbo.Session (Token, UserId, AppCode, IpAddress, UserAgent, ExpiresAt)
VALUES (@t, @u, @a, @ip, @ua, @exp)", conn);
        cmd.Parameters.AddWithValue("@t", token);
        cmd.Parameters.AddWithValue("@u", userId);
        cmd.Parameters.AddWithValue("@a", appCode);
        cmd.Parameters.AddWithValue("@ip", (object?)ip ?? DBNull.Value);
        // The user agent is cut to 500 characters, so a 620-character value is stored as its first
        // 500. The IP address is not shortened.
        cmd.Parameters.AddWithValue("@ua", (object?)(ua?.Length > 500 ? ua[..500] : ua) ?? DBNull.Value);
        cmd.Parameters.AddWithValue("@exp", expiresAt);
        await cmd.ExecuteNonQueryAsync(ct);
    }

    private static async Task UpdateLastLoginAsync(SqlConnection conn, Guid userId, CancellationToken ct)
    {
        // LastLoginAt uses the database server's UTC clock, not the app server's.
        await using var cmd = new SqlCommand("UPDATE dbo.Users SET LastLoginAt = SYSUTCDATETIME() WHERE Id = @id", conn);
        cmd.Parameters.AddWithValue("@id", userId);
        await cmd.ExecuteNonQueryAsync(ct);
    }

    private static string GenerateToken()
    {
        // URL-safe base64 bez paddingu - 64 chars
        var buf = new byte[48];
        // Forty-eight random bytes encode to exactly 64 base64 characters with no padding, because
        // 48 divides by 3. The TrimEnd therefore has nothing to remove, and swapping + and / for -
        // and _ makes the token URL-safe.
        RandomNumberGenerator.Fill(buf);
        return Convert.ToBase64String(buf).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    }
}
