/*
 * The four actions a permission check asks about, one flag each.
 */
namespace SharedAuth.Models;

public enum AuthAction
{
    Read,
    Write,
    Delete,
    Export
}
