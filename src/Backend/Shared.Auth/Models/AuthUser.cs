/*
 * A user as returned with a login or a session: identity, status flags, and the selected company,
 * year and database, which SetFirmaAsync sets and a later session validation returns.
 */
namespace SharedAuth.Models;

public class AuthUser
{
    public Guid Id { get; set; }
    public string Email { get; set; } = "";
    public string FirstName { get; set; } = "";
    public string LastName { get; set; } = "";
    public bool IsActive { get; set; }
    public bool IsAdmin { get; set; }
    public bool IsBlocked { get; set; }
    public string? BlockedReason { get; set; }
    public bool RequirePasswordChange { get; set; }
    public bool TwoFactorEnabled { get; set; }
    public bool TwoFactorBypassOnce { get; set; }
    public Guid? SelectedCompanyId { get; set; }
    public int? SelectedYear { get; set; }
    public string? SelectedPohodaDatabase { get; set; }
}
