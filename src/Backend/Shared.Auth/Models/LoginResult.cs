/*
 * A login outcome, which always carries Status and, after success, the token, user and expiry.
 * Fail sets only Status and Message, so every failure built by it has a null Token, and callers
 * must check Status before using Token.
 */
namespace SharedAuth.Models;

public enum LoginStatus
{
    Success,
    InvalidCredentials,
    UserBlocked,
    UserInactive,
    AppDisabled,
    UserHasNoAppAccess,
    RequirePasswordChange
}

public class LoginResult
{
    public LoginStatus Status { get; set; }
    public string? Token { get; set; }
    public AuthUser? User { get; set; }
    public DateTime? ExpiresAt { get; set; }
    public string? Message { get; set; }

    public static LoginResult Fail(LoginStatus status, string? message = null) =>
        new() { Status = status, Message = message };

    public static LoginResult Ok(string token, AuthUser user, DateTime expiresAt) =>
        new() { Status = LoginStatus.Success, Token = token, User = user, ExpiresAt = expiresAt };
}
