using Microsoft.AspNetCore.Identity;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using static System.Threading.Tasks.Task;

namespace Hi.SqliteUtils;

/// <summary>
/// SQLite-backed implementation of <see cref="IUserStore{TUser}"/> and
/// related user-management interfaces used by ASP.NET Core Identity.
/// </summary>
/// <typeparam name="TUser">The user type, which must derive from
/// <see cref="SqliteIdentityUser"/>.</typeparam>
/// <remarks>
/// Persistence work is delegated to the <see cref="SqliteIdentityStorage"/>
/// instance passed at construction time.
/// </remarks>
public class SqliteUserStore<TUser> :
    IUserStore<TUser>,
    IUserPasswordStore<TUser>,
    IUserRoleStore<TUser>,
    IUserEmailStore<TUser>,
    IUserPhoneNumberStore<TUser>,
    IUserTwoFactorStore<TUser>,
    IUserLockoutStore<TUser>,
    IUserSecurityStampStore<TUser>,
    IQueryableUserStore<TUser>
    where TUser : SqliteIdentityUser, new()
{
    // ------------------------------------------------------------------ //
    //  Fields                                                              //
    // ------------------------------------------------------------------ //

    /// <summary>
    /// The SQLite storage instance that provides all read and write methods.
    /// </summary>
    private readonly SqliteIdentityStorage DB;

    // ------------------------------------------------------------------ //
    //  Constructor                                                         //
    // ------------------------------------------------------------------ //

    /// <summary>
    /// Initializes a new instance of <see cref="SqliteUserStore{TUser}"/>
    /// backed by the supplied <see cref="SqliteIdentityStorage"/>.
    /// </summary>
    /// <param name="storage">
    /// The SQLite storage instance.  The caller remains responsible for its
    /// lifetime; this store does not dispose it.
    /// </param>
    public SqliteUserStore(SqliteIdentityStorage storage)
    {
        // Store the reference; null is not a valid storage instance.
        DB = storage 
            ?? throw new System.ArgumentNullException(App.Resources.StringTable.StorageArgumentName());
    }

    // ------------------------------------------------------------------ //
    //  IQueryableUserStore                                                 //
    // ------------------------------------------------------------------ //

    /// <summary>
    /// Gets a queryable collection of all stored users.
    /// </summary>
    public IQueryable<TUser> Users => DB.GetUsers<TUser>();

    // ------------------------------------------------------------------ //
    //  IUserStore                                                          //
    // ------------------------------------------------------------------ //

    /// <summary>
    /// Creates a new user record.
    /// </summary>
    /// <param name="user">The user to create.</param>
    /// <param name="cancellationToken">Propagates cancellation.</param>
    /// <returns>The result of the operation.</returns>
    public Task<IdentityResult> CreateAsync(
        TUser user,
        CancellationToken cancellationToken)
        => DB.CreateUserAsync(user, cancellationToken);

    /// <summary>
    /// Persists changes to an existing user record.
    /// </summary>
    /// <param name="user">The user to update.</param>
    /// <param name="cancellationToken">Propagates cancellation.</param>
    /// <returns>The result of the operation.</returns>
    public Task<IdentityResult> UpdateAsync(
        TUser user,
        CancellationToken cancellationToken)
        => DB.UpdateUserAsync(user, cancellationToken);

    /// <summary>
    /// Deletes a user record.
    /// </summary>
    /// <param name="user">The user to delete.</param>
    /// <param name="cancellationToken">Propagates cancellation.</param>
    /// <returns>The result of the operation.</returns>
    public Task<IdentityResult> DeleteAsync(
        TUser user,
        CancellationToken cancellationToken)
        => DB.DeleteUserAsync(user, cancellationToken);

    /// <summary>
    /// Finds a user by its unique identifier.
    /// </summary>
    /// <param name="userId">The user identifier to search for.</param>
    /// <param name="cancellationToken">Propagates cancellation.</param>
    /// <returns>The matching user, or <see langword="null"/> if not found.</returns>
    public Task<TUser?> FindByIdAsync(
        string userId,
        CancellationToken cancellationToken)
        => DB.FindUserByIdAsync<TUser>(userId, cancellationToken);

    /// <summary>
    /// Finds a user by normalized username.
    /// </summary>
    /// <param name="normalizedUserName">The normalized username to search for.</param>
    /// <param name="cancellationToken">Propagates cancellation.</param>
    /// <returns>The matching user, or <see langword="null"/> if not found.</returns>
    public Task<TUser?> FindByNameAsync(
        string normalizedUserName,
        CancellationToken cancellationToken)
        => DB.FindUserByNameAsync<TUser>(normalizedUserName, cancellationToken);

    /// <summary>
    /// Gets the unique identifier for the specified user.
    /// </summary>
    /// <param name="user">The user to query.</param>
    /// <param name="cancellationToken">Propagates cancellation.</param>
    /// <returns>The user's identifier.</returns>
    public Task<string> GetUserIdAsync(
        TUser user,
        CancellationToken cancellationToken)
        => FromResult(user.Id);

    /// <summary>
    /// Gets the username for the specified user.
    /// </summary>
    /// <param name="user">The user to query.</param>
    /// <param name="cancellationToken">Propagates cancellation.</param>
    /// <returns>The user's username.</returns>
    public Task<string?> GetUserNameAsync(
        TUser user,
        CancellationToken cancellationToken)
        => FromResult(user.UserName);

    /// <summary>
    /// Sets the username for the specified user.
    /// </summary>
    /// <param name="user">The user to modify.</param>
    /// <param name="userName">The new username to assign.</param>
    /// <param name="cancellationToken">Propagates cancellation.</param>
    public Task SetUserNameAsync(
        TUser user,
        string? userName,
        CancellationToken cancellationToken)
    {
        // Only the in-memory object changes here. Nothing reaches SQLite until the user is passed
        // to CreateAsync or UpdateAsync, which hand it to DB. NormalizedUserName is not derived
        // from this value, so the two can disagree until SetNormalizedUserNameAsync is also
        // called.
        user.UserName = userName;
        // No I/O happens, so an already completed task is returned and the cancellation token is
        // never observed. The other in-memory setters in this class follow the same pattern.
        return CompletedTask;
    }

    /// <summary>
    /// Gets the normalized username for the specified user.
    /// </summary>
    /// <param name="user">The user to query.</param>
    /// <param name="cancellationToken">Propagates cancellation.</param>
    /// <returns>The pre-computed normalized username.</returns>
    public Task<string?> GetNormalizedUserNameAsync(
        TUser user,
        CancellationToken cancellationToken)
        => FromResult(user.NormalizedUserName);

    /// <summary>
    /// Sets the normalized username for the specified user.
    /// </summary>
    /// <param name="user">The user to modify.</param>
    /// <param name="normalizedName">The normalized username to set.</param>
    /// <param name="cancellationToken">Propagates cancellation.</param>
    public Task SetNormalizedUserNameAsync(
        TUser user,
        string? normalizedName,
        CancellationToken cancellationToken)
    {
        // FindByNameAsync is handed a normalized name to search for, so this is the value that
        // lookups by name are meant to match. It is stored exactly as given, including null, and
        // no normalization is applied here.
        user.NormalizedUserName = normalizedName;
        return CompletedTask;
    }

    // ------------------------------------------------------------------ //
    //  IUserPasswordStore                                                  //
    // ------------------------------------------------------------------ //

    /// <summary>
    /// Sets the password hash for the specified user.
    /// </summary>
    /// <param name="user">The user to modify.</param>
    /// <param name="passwordHash">The new password hash.</param>
    /// <param name="cancellationToken">Propagates cancellation.</param>
    public Task SetPasswordHashAsync(
        TUser user,
        string? passwordHash,
        CancellationToken cancellationToken)
    {
        // A null or empty hash both make HasPasswordAsync return false, so assigning either one
        // leaves the user with no password as far as this store reports. The hash is kept as an
        // opaque string and is never checked or re-hashed here.
        user.PasswordHash = passwordHash;
        return CompletedTask;
    }

    /// <summary>
    /// Gets the password hash for the specified user.
    /// </summary>
    /// <param name="user">The user to query.</param>
    /// <param name="cancellationToken">Propagates cancellation.</param>
    /// <returns>The stored hash string, or <see langword="null"/>.</returns>
    public Task<string?> GetPasswordHashAsync(
        TUser user,
        CancellationToken cancellationToken)
        => FromResult(user.PasswordHash);

    /// <summary>
    /// Returns a value indicating whether the specified user has a password
    /// hash stored.
    /// </summary>
    /// <param name="user">The user to query.</param>
    /// <param name="cancellationToken">Propagates cancellation.</param>
    /// <returns><see langword="true"/> if a password hash is set.</returns>
    public Task<bool> HasPasswordAsync(
        TUser user,
        CancellationToken cancellationToken)
        => FromResult(!string.IsNullOrEmpty(user.PasswordHash));

    /// <summary>
    /// Adds the specified user to a named role.
    /// </summary>
    /// <param name="user">The user to add to the role.</param>
    /// <param name="roleName">The role name.</param>
    /// <param name="cancellationToken">Propagates cancellation.</param>
    public Task AddToRoleAsync(
        TUser user,
        string roleName,
        CancellationToken cancellationToken)
        => DB.AddToRoleAsync(user.Id, roleName.ToUpperInvariant(), cancellationToken);

    /// <summary>
    /// Removes the specified user from a named role.
    /// </summary>
    /// <param name="user">The user to remove from the role.</param>
    /// <param name="roleName">The role name.</param>
    /// <param name="cancellationToken">Propagates cancellation.</param>
    public Task RemoveFromRoleAsync(
        TUser user,
        string roleName,
        CancellationToken cancellationToken)
        => DB.RemoveFromRoleAsync(user.Id, roleName.ToUpperInvariant(), cancellationToken);

    /// <summary>
    /// Gets the list of role names assigned to the specified user.
    /// </summary>
    /// <param name="user">The user to query.</param>
    /// <param name="cancellationToken">Propagates cancellation.</param>
    /// <returns>A list of role name strings.</returns>
    public Task<IList<string>> GetRolesAsync(
        TUser user,
        CancellationToken cancellationToken)
        => DB.GetRolesAsync(user.Id, cancellationToken);

    /// <summary>
    /// Returns a value indicating whether the specified user is a member of
    /// the named role.
    /// </summary>
    /// <param name="user">The user to check.</param>
    /// <param name="roleName">The role name.</param>
    /// <param name="cancellationToken">Propagates cancellation.</param>
    /// <returns>
    /// <see langword="true"/> if the user is in the role;
    /// otherwise <see langword="false"/>.
    /// </returns>
    public Task<bool> IsInRoleAsync(
        TUser user,
        string roleName,
        CancellationToken cancellationToken)
        => DB.IsInRoleAsync(user.Id, roleName.ToUpperInvariant(), cancellationToken);

    /// <summary>
    /// Gets the list of users assigned to the named role.
    /// </summary>
    /// <param name="roleName">The role name.</param>
    /// <param name="cancellationToken">Propagates cancellation.</param>
    /// <returns>A list of <typeparamref name="TUser"/> instances.</returns>
    public Task<IList<TUser>> GetUsersInRoleAsync(
        string roleName,
        CancellationToken cancellationToken)
        => DB.GetUsersInRoleAsync<TUser>(roleName.ToUpperInvariant(), cancellationToken);

    // ------------------------------------------------------------------ //
    //  IUserEmailStore                                                     //
    // ------------------------------------------------------------------ //

    /// <summary>
    /// Sets the email address for the specified user.
    /// </summary>
    /// <param name="user">The user to modify.</param>
    /// <param name="email">The new email address.</param>
    /// <param name="cancellationToken">Propagates cancellation.</param>
    public Task SetEmailAsync(
        TUser user,
        string? email,
        CancellationToken cancellationToken)
    {
        // Only the address is replaced. EmailConfirmed and NormalizedEmail keep their previous
        // values, so a confirmed flag from an old address survives unless SetEmailConfirmedAsync
        // and SetNormalizedEmailAsync are called as well.
        user.Email = email;
        return CompletedTask;
    }

    /// <summary>
    /// Gets the email address for the specified user.
    /// </summary>
    /// <param name="user">The user to query.</param>
    /// <param name="cancellationToken">Propagates cancellation.</param>
    /// <returns>The email address, or <see langword="null"/>.</returns>
    public Task<string?> GetEmailAsync(
        TUser user,
        CancellationToken cancellationToken)
        => FromResult(user.Email);

    /// <summary>
    /// Gets a value indicating whether the email address for the specified
    /// user has been confirmed.
    /// </summary>
    /// <param name="user">The user to query.</param>
    /// <param name="cancellationToken">Propagates cancellation.</param>
    /// <returns>
    /// <see langword="true"/> if the email is confirmed; otherwise
    /// <see langword="false"/>.
    /// </returns>
    public Task<bool> GetEmailConfirmedAsync(
        TUser user,
        CancellationToken cancellationToken)
        => FromResult(user.EmailConfirmed);

    /// <summary>
    /// Sets a value indicating whether the email address for the specified
    /// user has been confirmed.
    /// </summary>
    /// <param name="user">The user to modify.</param>
    /// <param name="confirmed">
    /// <see langword="true"/> to mark the email as confirmed.
    /// </param>
    /// <param name="cancellationToken">Propagates cancellation.</param>
    public Task SetEmailConfirmedAsync(
        TUser user,
        bool confirmed,
        CancellationToken cancellationToken)
    {
        // The flag is independent of Email. Setting it does not check that an address is present,
        // and changing Email later does not reset it.
        user.EmailConfirmed = confirmed;
        return CompletedTask;
    }

    /// <summary>
    /// Finds a user by normalized email address.
    /// </summary>
    /// <param name="normalizedEmail">The normalized email address to search for.</param>
    /// <param name="cancellationToken">Propagates cancellation.</param>
    /// <returns>The matching user, or <see langword="null"/> if not found.</returns>
    public Task<TUser?> FindByEmailAsync(
        string normalizedEmail,
        CancellationToken cancellationToken)
        => DB.FindUserByEmailAsync<TUser>(normalizedEmail, cancellationToken);

    /// <summary>
    /// Gets the normalized email address for the specified user.
    /// </summary>
    /// <param name="user">The user to query.</param>
    /// <param name="cancellationToken">Propagates cancellation.</param>
    /// <returns>The pre-computed normalized email address.</returns>
    public Task<string?> GetNormalizedEmailAsync(
        TUser user,
        CancellationToken cancellationToken)
        => FromResult(user.NormalizedEmail);

    /// <summary>
    /// Sets the normalized email address for the specified user.
    /// </summary>
    /// <param name="user">The user to modify.</param>
    /// <param name="normalizedEmail">The normalized email address to set.</param>
    /// <param name="cancellationToken">Propagates cancellation.</param>
    public Task SetNormalizedEmailAsync(
        TUser user,
        string? normalizedEmail,
        CancellationToken cancellationToken)
    {
        // FindByEmailAsync searches with a normalized address, so this field must be set before
        // the user is persisted for lookups by e-mail to find the record. It is not recomputed
        // from Email.
        user.NormalizedEmail = normalizedEmail;
        return CompletedTask;
    }

    // ------------------------------------------------------------------ //
    //  IUserPhoneNumberStore                                               //
    // ------------------------------------------------------------------ //

    /// <summary>
    /// Sets the phone number for the specified user.
    /// </summary>
    /// <param name="user">The user to modify.</param>
    /// <param name="phoneNumber">The new phone number.</param>
    /// <param name="cancellationToken">Propagates cancellation.</param>
    public Task SetPhoneNumberAsync(
        TUser user,
        string? phoneNumber,
        CancellationToken cancellationToken)
    {
        // Only the number is replaced. PhoneNumberConfirmed keeps its previous value, so a
        // confirmation given for an old number stays set unless it is cleared explicitly.
        user.PhoneNumber = phoneNumber;
        return CompletedTask;
    }

    /// <summary>
    /// Gets the phone number for the specified user.
    /// </summary>
    /// <param name="user">The user to query.</param>
    /// <param name="cancellationToken">Propagates cancellation.</param>
    /// <returns>The phone number, or <see langword="null"/>.</returns>
    public Task<string?> GetPhoneNumberAsync(
        TUser user,
        CancellationToken cancellationToken)
        => FromResult(user.PhoneNumber);

    /// <summary>
    /// Gets a value indicating whether the phone number for the specified
    /// user has been confirmed.
    /// </summary>
    /// <param name="user">The user to query.</param>
    /// <param name="cancellationToken">Propagates cancellation.</param>
    /// <returns>
    /// <see langword="true"/> if the phone number is confirmed; otherwise
    /// <see langword="false"/>.
    /// </returns>
    public Task<bool> GetPhoneNumberConfirmedAsync(
        TUser user,
        CancellationToken cancellationToken)
        => FromResult(user.PhoneNumberConfirmed);

    /// <summary>
    /// Sets a value indicating whether the phone number for the specified
    /// user has been confirmed.
    /// </summary>
    /// <param name="user">The user to modify.</param>
    /// <param name="confirmed">
    /// <see langword="true"/> to mark the phone number as confirmed.
    /// </param>
    /// <param name="cancellationToken">Propagates cancellation.</param>
    public Task SetPhoneNumberConfirmedAsync(
        TUser user,
        bool confirmed,
        CancellationToken cancellationToken)
    {
        // The flag is stored as given, with no check that PhoneNumber is non-null.
        user.PhoneNumberConfirmed = confirmed;
        return CompletedTask;
    }

    // ------------------------------------------------------------------ //
    //  IUserTwoFactorStore                                                 //
    // ------------------------------------------------------------------ //

    /// <summary>
    /// Sets whether two-factor authentication is enabled for the specified
    /// user.
    /// </summary>
    /// <param name="user">The user to modify.</param>
    /// <param name="enabled">
    /// <see langword="true"/> to enable two-factor authentication.
    /// </param>
    /// <param name="cancellationToken">Propagates cancellation.</param>
    public Task SetTwoFactorEnabledAsync(
        TUser user,
        bool enabled,
        CancellationToken cancellationToken)
    {
        // Only the stored flag changes. No check is made here that an e-mail, phone number or
        // other second factor is available.
        user.TwoFactorEnabled = enabled;
        return CompletedTask;
    }

    /// <summary>
    /// Gets whether two-factor authentication is enabled for the specified
    /// user.
    /// </summary>
    /// <param name="user">The user to query.</param>
    /// <param name="cancellationToken">Propagates cancellation.</param>
    /// <returns>
    /// <see langword="true"/> if two-factor authentication is enabled;
    /// otherwise <see langword="false"/>.
    /// </returns>
    public Task<bool> GetTwoFactorEnabledAsync(
        TUser user,
        CancellationToken cancellationToken)
        => FromResult(user.TwoFactorEnabled);

    // ------------------------------------------------------------------ //
    //  IUserLockoutStore                                                   //
    // ------------------------------------------------------------------ //

    /// <summary>
    /// Gets the lockout end date for the specified user.
    /// </summary>
    /// <param name="user">The user to query.</param>
    /// <param name="cancellationToken">Propagates cancellation.</param>
    /// <returns>
    /// The lockout end date, or <see langword="null"/> when the user is not
    /// locked out.
    /// </returns>
    public Task<System.DateTimeOffset?> GetLockoutEndDateAsync(
        TUser user,
        CancellationToken cancellationToken)
        => FromResult(user.LockoutEnd);

    /// <summary>
    /// Sets the lockout end date for the specified user.
    /// </summary>
    /// <param name="user">The user to modify.</param>
    /// <param name="lockoutEnd">
    /// The end date, or <see langword="null"/> to clear the lockout.
    /// </param>
    /// <param name="cancellationToken">Propagates cancellation.</param>
    public Task SetLockoutEndDateAsync(
        TUser user,
        System.DateTimeOffset? lockoutEnd,
        CancellationToken cancellationToken)
    {
        // Null clears the lockout. A past date is stored unchanged rather than normalized to null,
        // and GetLockoutEndDateAsync returns exactly what was set here.
        user.LockoutEnd = lockoutEnd;
        return CompletedTask;
    }

    /// <summary>
    /// Increments the failed sign-in count for the specified user.
    /// </summary>
    /// <param name="user">The user to modify.</param>
    /// <param name="cancellationToken">Propagates cancellation.</param>
    /// <returns>The new failed access count.</returns>
    public Task<int> IncrementAccessFailedCountAsync(
        TUser user,
        CancellationToken cancellationToken)
    {
        // Increment and return the updated count.
        return FromResult(++user.AccessFailedCount);
    }

    /// <summary>
    /// Resets the failed sign-in count to zero for the specified user.
    /// </summary>
    /// <param name="user">The user to modify.</param>
    /// <param name="cancellationToken">Propagates cancellation.</param>
    public Task ResetAccessFailedCountAsync(
        TUser user,
        CancellationToken cancellationToken)
    {
        // After a reset, the pre-increment in IncrementAccessFailedCountAsync makes the next
        // reported count 1. LockoutEnd is left untouched, so an active lockout is not lifted by
        // this call.
        user.AccessFailedCount = 0;
        return CompletedTask;
    }

    /// <summary>
    /// Gets the number of failed sign-in attempts for the specified user.
    /// </summary>
    /// <param name="user">The user to query.</param>
    /// <param name="cancellationToken">Propagates cancellation.</param>
    /// <returns>The current failed access count.</returns>
    public Task<int> GetAccessFailedCountAsync(
        TUser user,
        CancellationToken cancellationToken)
        => FromResult(user.AccessFailedCount);

    /// <summary>
    /// Gets whether the specified user is subject to lockout.
    /// </summary>
    /// <param name="user">The user to query.</param>
    /// <param name="cancellationToken">Propagates cancellation.</param>
    /// <returns>
    /// <see langword="true"/> if the user can be locked out; otherwise
    /// <see langword="false"/>.
    /// </returns>
    public Task<bool> GetLockoutEnabledAsync(
        TUser user,
        CancellationToken cancellationToken)
        => FromResult(user.LockoutEnabled);

    /// <summary>
    /// Sets whether the specified user is subject to lockout.
    /// </summary>
    /// <param name="user">The user to modify.</param>
    /// <param name="enabled">
    /// <see langword="true"/> to enable lockout for the user.
    /// </param>
    /// <param name="cancellationToken">Propagates cancellation.</param>
    public Task SetLockoutEnabledAsync(
        TUser user,
        bool enabled,
        CancellationToken cancellationToken)
    {
        // Only the flag changes. AccessFailedCount and LockoutEnd keep their current values
        // whether lockout is turned on or off.
        user.LockoutEnabled = enabled;
        return CompletedTask;
    }

    // ------------------------------------------------------------------ //
    //  IUserSecurityStampStore                                             //
    // ------------------------------------------------------------------ //

    /// <summary>
    /// Sets the security stamp for the specified user.
    /// </summary>
    /// <param name="user">The user to modify.</param>
    /// <param name="stamp">The new security stamp.</param>
    /// <param name="cancellationToken">Propagates cancellation.</param>
    public Task SetSecurityStampAsync(
        TUser user,
        string? stamp,
        CancellationToken cancellationToken)
    {
        // The stamp is stored verbatim, including null, and no new value is generated here. As
        // with the other setters, it only takes effect in storage once UpdateAsync persists the
        // user.
        user.SecurityStamp = stamp;
        return CompletedTask;
    }

    /// <summary>
    /// Gets the security stamp for the specified user.
    /// </summary>
    /// <param name="user">The user to query.</param>
    /// <param name="cancellationToken">Propagates cancellation.</param>
    /// <returns>The security stamp, or <see langword="null"/>.</returns>
    public Task<string?> GetSecurityStampAsync(
        TUser user,
        CancellationToken cancellationToken)
        => FromResult(user.SecurityStamp);

    // ------------------------------------------------------------------ //
    //  IDisposable                                                         //
    // ------------------------------------------------------------------ //

    /// <summary>
    /// Releases resources held by this store.
    /// </summary>
    /// <remarks>
    /// The underlying <see cref="SqliteIdentityStorage"/> is not owned by
    /// this class and is not disposed here; the caller remains responsible
    /// for its lifetime.
    /// </remarks>
    #pragma warning disable IDISP025
    public void Dispose()
    {
    }
    #pragma warning restore IDISP025
}
