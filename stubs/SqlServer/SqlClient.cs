// Stand-in for SQL Server and its client (Microsoft.Data.SqlClient), for machines without SQL Server.
// It hands the work to SQLite: the connection string is SQLite's ("Data Source=<file>").
// Only the members that SharedAuthService calls; build with -p:SqlServer=true for the real client.
using Microsoft.Data.Sqlite;

namespace Microsoft.Data.SqlClient;

public class SqlConnection : SqliteConnection
{
    public SqlConnection(string connectionString) : base(connectionString)
    {
        // T-SQL's SYSUTCDATETIME(), registered on open.
        CreateFunction("SYSUTCDATETIME", () => DateTime.UtcNow);
    }
}

/// <summary>
/// Strips every "dbo.", even in literals; real SqlCommand sends text unchanged.
/// </summary>
public class SqlCommand : SqliteCommand
{
    // SQLite has no schemas: "dbo.Users" becomes "Users".
    public SqlCommand(string commandText, SqlConnection connection)
        : base(commandText.Replace("dbo.", ""), connection)
    {
    }

    // SQL Server hands back a BIT column as bool; SQLite as a number.
    public override object? ExecuteScalar()
    {
        using var r = ExecuteReader();
        if (!r.Read()) return null;
        var v = r.GetValue(0);
        return v is long n && r.GetDataTypeName(0).Equals("BIT", StringComparison.OrdinalIgnoreCase) ? n != 0 : v;
    }
}
