/*
 * Service settings; the defaults give 8-hour sessions, BCrypt cost 12 and legacy hashes rehashed
 * at login.
 */
namespace SharedAuth.Models;

public class AuthConfig
{
    public string ConnectionString { get; set; } = "";
    public string AppCode { get; set; } = "";
    public int SessionTtlHours { get; set; } = 8;
    public int BCryptWorkFactor { get; set; } = 12;
    public bool AutoRehashLegacyOnLogin { get; set; } = true;
}
