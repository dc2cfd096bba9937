/*
 * One login session with its user attached. IsValid compares ExpiresAt with DateTime.UtcNow, so
 * ExpiresAt must hold UTC, and a session whose expiry equals the current instant already counts as
 * invalid.
 */
namespace SharedAuth.Models;

public class AuthSession
{
    public string Token { get; set; } = "";
    public Guid UserId { get; set; }
    public string AppCode { get; set; } = "";
    public string? IpAddress { get; set; }
    public string? UserAgent { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime LastActivityAt { get; set; }
    public DateTime ExpiresAt { get; set; }
    public bool IsRevoked { get; set; }
    public AuthUser User { get; set; } = new();

    /// <summary>Neodvolana session, jejiz ExpiresAt (UTC) je jeste v budoucnu.</summary>
    public bool IsValid => !IsRevoked && ExpiresAt > DateTime.UtcNow;
}
