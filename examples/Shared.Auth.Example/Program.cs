// An app using Shared.Auth, once through, on a fresh database made from Schema.sql (SQL Server stand-in).
using Microsoft.Data.SqlClient;
using SharedAuth;
using SharedAuth.Models;

var db = Path.Combine(Path.GetTempPath(), "shared-auth-example.db");
File.Delete(db);
var cs = $"Data Source={db};Pooling=False";
await using (var conn = new SqlConnection(cs))
{
    await conn.OpenAsync();
    // Schema.sql is read from the output directory and run as one command, so every table exists
    // before the service is built.
    await using var schema = new SqlCommand(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Schema.sql")), conn);
    await schema.ExecuteNonQueryAsync();
}

// Work factor 10 costs a quarter of the BCrypt work of the default 12, since 2^10 rounds are a
// quarter of 2^12.
var auth = new SharedAuthService(new AuthConfig { ConnectionString = cs, AppCode = "EXAMPLE", BCryptWorkFactor = 10 });

var userId = await auth.CreateUserAsync("jana@example.com", "Jana", "Novakova", "Heslo123");
Console.WriteLine($"created user {userId}");

// A wrong password yields a failed status and no token; only the token from the later successful
// login is used below.
var login = await auth.LoginAsync("jana@example.com", "spatne");
Console.WriteLine($"login with a wrong password: {login.Status}");
login = await auth.LoginAsync("jana@example.com", "Heslo123");
Console.WriteLine($"login: {login.Status}, session expires {login.ExpiresAt:u}");

var session = await auth.ValidateSessionAsync(login.Token!);
Console.WriteLine($"token valid: {session != null}, user {session?.User.Email}");

var companyId = Guid.NewGuid();
await auth.SetFirmaAsync(userId, companyId, 2026, "POHODA_2026");
// The token was issued before SetFirmaAsync, yet validating it shows the new selection, so the
// session's user is read at validation time.
session = await auth.ValidateSessionAsync(login.Token!);
Console.WriteLine($"selected: company {session?.User.SelectedCompanyId}, year {session?.User.SelectedYear}, database {session?.User.SelectedPohodaDatabase}");

// An administrator grants read access to the company and year.
await using (var conn = new SqlConnection(cs))
{
    await conn.OpenAsync();
    // Only CanRead is set, and only for year 2026, so the read check below prints True and the
    // write check prints False.
    await using var grant = new SqlCommand(@"
INSERT INTO dbo.UserPermissions (UserId, CompanyId, Year, CanRead, CanWrite, CanDelete, CanExport, IsBlocked)
VALUES (@u, @c, 2026, 1, 0, 0, 0, 0)", conn);
    grant.Parameters.AddWithValue("@u", userId);
    grant.Parameters.AddWithValue("@c", companyId);
    await grant.ExecuteNonQueryAsync();
}
Console.WriteLine($"may read: {await auth.HasPermissionAsync(userId, companyId, 2026, AuthAction.Read)}");
Console.WriteLine($"may write: {await auth.HasPermissionAsync(userId, companyId, 2026, AuthAction.Write)}");

await auth.ChangePasswordAsync(userId, "NoveHeslo456");
Console.WriteLine($"login with the old password: {(await auth.LoginAsync("jana@example.com", "Heslo123")).Status}");
login = await auth.LoginAsync("jana@example.com", "NoveHeslo456");
Console.WriteLine($"login with the new password: {login.Status}");

await auth.LogoutAsync(login.Token!);
// After logout the same token no longer validates, so this prints False.
Console.WriteLine($"token valid after logout: {await auth.ValidateSessionAsync(login.Token!) != null}");
