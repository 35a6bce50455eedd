using System.Globalization;
using Microsoft.AspNetCore.Identity;
using Microsoft.Data.Sqlite;

namespace Hi.SqliteUtils;

/// <summary>
/// Keeps ASP.NET Core Identity users and their role names in one SQLite database file.
/// Every value goes into the SQL as a parameter.
/// </summary>
public sealed class SqliteIdentityStorage
{
    /// <summary>User rows, one column per <see cref="SqliteIdentityUser"/> property.</summary>
    public const string UsersTableName = "Users";

    /// <summary>(UserId, RoleName) pairs; role names are stored normalized.</summary>
    public const string UserRolesTableName = "UserRoles";

    /// <summary>
    /// Order is binding: AddUserParameters values and ReadUser ordinals follow it, and Id must stay
    /// first for the UPDATE.
    /// </summary>
    static readonly string[] Columns =
    [
        "Id", "UserName", "NormalizedUserName", "Email", "NormalizedEmail", "EmailConfirmed",
        "PasswordHash", "SecurityStamp", "ConcurrencyStamp", "PhoneNumber", "PhoneNumberConfirmed",
        "TwoFactorEnabled", "LockoutEnd", "LockoutEnabled", "AccessFailedCount",
    ];

    readonly string ConnectionString;

    /// <summary>Opens (and creates when missing) the database at <paramref name="path"/>.</summary>
    public SqliteIdentityStorage(string path)
    {
        // Without pooling, each Open makes a new connection and disposing it releases the file.
        ConnectionString = new SqliteConnectionStringBuilder { DataSource = path, Pooling = false }.ToString();
        using var connection = Open();
        using var command = connection.CreateCommand();
        // IF NOT EXISTS leaves an existing file's tables as they are, even when their columns
        // differ.
        command.CommandText =
            $"CREATE TABLE IF NOT EXISTS {UsersTableName} (" +
            "Id TEXT PRIMARY KEY NOT NULL, UserName TEXT, NormalizedUserName TEXT UNIQUE, Email TEXT, " +
            "NormalizedEmail TEXT, EmailConfirmed INTEGER NOT NULL, PasswordHash TEXT, SecurityStamp TEXT, " +
            "ConcurrencyStamp TEXT, PhoneNumber TEXT, PhoneNumberConfirmed INTEGER NOT NULL, " +
            "TwoFactorEnabled INTEGER NOT NULL, LockoutEnd TEXT, LockoutEnabled INTEGER NOT NULL, " +
            "AccessFailedCount INTEGER NOT NULL);" +
            $"CREATE TABLE IF NOT EXISTS {UserRolesTableName} (" +
            $"UserId TEXT NOT NULL REFERENCES {UsersTableName}(Id) ON DELETE CASCADE, RoleName TEXT NOT NULL, " +
            "PRIMARY KEY (UserId, RoleName));";
        // SQLite allows several NULL NormalizedUserName rows despite UNIQUE; non-null duplicates
        // fail.
        command.ExecuteNonQuery();
    }

    SqliteConnection Open()
    {
        var connection = new SqliteConnection(ConnectionString);
        connection.Open();
        using var pragma = connection.CreateCommand();
        // SQLite turns foreign keys off per connection by default; without this, deleting a user
        // would leave its role rows.
        pragma.CommandText = "PRAGMA foreign_keys = ON;";
        pragma.ExecuteNonQuery();
        return connection;
    }

    static void AddUserParameters(SqliteCommand command, SqliteIdentityUser user)
    {
        // Same order as Columns; LockoutEnd is stored as round-trip "O" text, so its offset
        // survives.
        object[] values =
        [
            user.Id, user.UserName, user.NormalizedUserName, user.Email, user.NormalizedEmail, user.EmailConfirmed,
            user.PasswordHash, user.SecurityStamp, user.ConcurrencyStamp, user.PhoneNumber, user.PhoneNumberConfirmed,
            user.TwoFactorEnabled, user.LockoutEnd?.ToString("O", CultureInfo.InvariantCulture), user.LockoutEnabled,
            user.AccessFailedCount,
        ];
        for (int i = 0; i < Columns.Length; i++)
            command.Parameters.AddWithValue("$" + Columns[i], values[i] ?? DBNull.Value);
    }

    static TUser ReadUser<TUser>(SqliteDataReader reader) where TUser : SqliteIdentityUser, new()
    {
        // Maps SQL NULL to null for the nullable text columns.
        string Text(int i) => reader.IsDBNull(i) ? null : reader.GetString(i);
        return new TUser
        {
            Id = reader.GetString(0),
            UserName = Text(1),
            NormalizedUserName = Text(2),
            Email = Text(3),
            NormalizedEmail = Text(4),
            EmailConfirmed = reader.GetBoolean(5),
            PasswordHash = Text(6),
            SecurityStamp = Text(7),
            ConcurrencyStamp = Text(8),
            PhoneNumber = Text(9),
            PhoneNumberConfirmed = reader.GetBoolean(10),
            TwoFactorEnabled = reader.GetBoolean(11),
            LockoutEnd = Text(12) is { } end
                ? DateTimeOffset.Parse(end, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind)
                : null,
            LockoutEnabled = reader.GetBoolean(13),
            AccessFailedCount = reader.GetInt32(14),
        };
    }

    /// <summary>
    /// The where text is spliced into the SQL, so it must be a fixed clause; the value only goes in
    /// as a parameter. A null name adds no parameter.
    /// </summary>
    async Task<List<TUser>> QueryUsersAsync<TUser>(string where, string name, object value, CancellationToken cancellationToken)
        where TUser : SqliteIdentityUser, new()
    {
        using var connection = Open();
        using var command = connection.CreateCommand();
        command.CommandText = $"SELECT {string.Join(", ", Columns)} FROM {UsersTableName} {where};";
        if (name != null)
            command.Parameters.AddWithValue(name, value ?? DBNull.Value);
        var users = new List<TUser>();
        using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
            users.Add(ReadUser<TUser>(reader));
        return users;
    }

    async Task<int> ExecuteAsync(string sql, CancellationToken cancellationToken, params (string Name, object Value)[] parameters)
    {
        using var connection = Open();
        using var command = connection.CreateCommand();
        command.CommandText = sql;
        foreach (var (name, value) in parameters)
            command.Parameters.AddWithValue(name, value ?? DBNull.Value);
        return await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Blocks on the async query and loads every user into memory; the queryable runs over that
    /// list.
    /// </summary>
    public IQueryable<TUser> GetUsers<TUser>() where TUser : SqliteIdentityUser, new()
        => QueryUsersAsync<TUser>("", null, null, CancellationToken.None).GetAwaiter().GetResult().AsQueryable();

    public async Task<IdentityResult> CreateUserAsync(SqliteIdentityUser user, CancellationToken cancellationToken)
    {
        using var connection = Open();
        using var command = connection.CreateCommand();
        command.CommandText =
            $"INSERT INTO {UsersTableName} ({string.Join(", ", Columns)}) VALUES ({string.Join(", ", Columns.Select(c => "$" + c))});";
        AddUserParameters(command, user);
        try
        {
            await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (SqliteException e) when (e.SqliteErrorCode == SQLitePCL.raw.SQLITE_CONSTRAINT)
        {
            return IdentityResult.Failed(new IdentityError { Code = nameof(CreateUserAsync), Description = e.Message });
        }
        return IdentityResult.Success;
    }

    public async Task<IdentityResult> UpdateUserAsync(SqliteIdentityUser user, CancellationToken cancellationToken)
    {
        using var connection = Open();
        using var command = connection.CreateCommand();
        command.CommandText =
            $"UPDATE {UsersTableName} SET {string.Join(", ", Columns.Skip(1).Select(c => c + " = $" + c))} WHERE Id = $Id;";
        AddUserParameters(command, user);
        int rows = await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        // No matching Id updates zero rows and yields a failure carrying the id.
        return rows == 1 ? IdentityResult.Success
            : IdentityResult.Failed(new IdentityError { Code = nameof(UpdateUserAsync), Description = user.Id });
    }

    public async Task<IdentityResult> DeleteUserAsync(SqliteIdentityUser user, CancellationToken cancellationToken)
    {
        int rows = await ExecuteAsync($"DELETE FROM {UsersTableName} WHERE Id = $Id;", cancellationToken, ("$Id", user.Id))
            .ConfigureAwait(false);
        return rows == 1 ? IdentityResult.Success
            : IdentityResult.Failed(new IdentityError { Code = nameof(DeleteUserAsync), Description = user.Id });
    }

    public async Task<TUser?> FindUserByIdAsync<TUser>(string userId, CancellationToken cancellationToken)
        where TUser : SqliteIdentityUser, new()
        => (await QueryUsersAsync<TUser>("WHERE Id = $v", "$v", userId, cancellationToken).ConfigureAwait(false)).FirstOrDefault();

    public async Task<TUser?> FindUserByNameAsync<TUser>(string normalizedUserName, CancellationToken cancellationToken)
        where TUser : SqliteIdentityUser, new()
        => (await QueryUsersAsync<TUser>("WHERE NormalizedUserName = $v", "$v", normalizedUserName, cancellationToken)
            .ConfigureAwait(false)).FirstOrDefault();

    public async Task<TUser?> FindUserByEmailAsync<TUser>(string normalizedEmail, CancellationToken cancellationToken)
        where TUser : SqliteIdentityUser, new()
        => (await QueryUsersAsync<TUser>("WHERE NormalizedEmail = $v", "$v", normalizedEmail, cancellationToken)
            .ConfigureAwait(false)).FirstOrDefault();

    /// <summary>
    /// Adding a role the user already has is a no-op; an unknown user id fails the foreign key.
    /// </summary>
    public Task AddToRoleAsync(string userId, string normalizedRoleName, CancellationToken cancellationToken)
        => ExecuteAsync($"INSERT OR IGNORE INTO {UserRolesTableName} (UserId, RoleName) VALUES ($u, $r);",
            cancellationToken, ("$u", userId), ("$r", normalizedRoleName));

    /// <summary>
    /// Removing a role the user lacks changes nothing and does not fail.
    /// </summary>
    public Task RemoveFromRoleAsync(string userId, string normalizedRoleName, CancellationToken cancellationToken)
        => ExecuteAsync($"DELETE FROM {UserRolesTableName} WHERE UserId = $u AND RoleName = $r;",
            cancellationToken, ("$u", userId), ("$r", normalizedRoleName));

    public async Task<IList<string>> GetRolesAsync(string userId, CancellationToken cancellationToken)
    {
        using var connection = Open();
        using var command = connection.CreateCommand();
        command.CommandText = $"SELECT RoleName FROM {UserRolesTableName} WHERE UserId = $u ORDER BY RoleName;";
        command.Parameters.AddWithValue("$u", userId);
        var roles = new List<string>();
        using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
            roles.Add(reader.GetString(0));
        return roles;
    }

    /// <summary>
    /// Exact string match, so the role name must already be normalized the way it was stored.
    /// </summary>
    public async Task<bool> IsInRoleAsync(string userId, string normalizedRoleName, CancellationToken cancellationToken)
        => (await GetRolesAsync(userId, cancellationToken).ConfigureAwait(false)).Contains(normalizedRoleName);

    public async Task<IList<TUser>> GetUsersInRoleAsync<TUser>(string normalizedRoleName, CancellationToken cancellationToken)
        where TUser : SqliteIdentityUser, new()
        => await QueryUsersAsync<TUser>(
            $"WHERE Id IN (SELECT UserId FROM {UserRolesTableName} WHERE RoleName = $v)", "$v", normalizedRoleName,
            cancellationToken).ConfigureAwait(false);
}
