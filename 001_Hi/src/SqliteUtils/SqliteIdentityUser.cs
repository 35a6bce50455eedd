using Microsoft.AspNetCore.Identity;

namespace Hi.SqliteUtils;

/// <summary>
/// The user record kept by <see cref="SqliteIdentityStorage"/>: the ASP.NET Core Identity user
/// with a string key.
/// </summary>
public class SqliteIdentityUser : IdentityUser
{
}
