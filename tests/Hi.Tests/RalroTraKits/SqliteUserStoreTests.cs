using Xunit;
using Hi.SqliteUtils;
using Microsoft.AspNetCore.Identity;

namespace Hi.Tests.RalroTraKits;

public class SqliteUserStoreTests : IDisposable
{
    readonly string Dir = Directory.CreateTempSubdirectory("hi-identity-").FullName;

    public void Dispose() => Directory.Delete(Dir, true);

    [Fact]
    public async Task UserIsCreatedFoundGivenARoleAndDeleted()
    {
        // Each test gets a fresh database file in its own temp folder.
        var storage = new SqliteIdentityStorage(Path.Combine(Dir, "identity.db"));
        using var store = new SqliteUserStore<SqliteIdentityUser>(storage);
        var user = new SqliteIdentityUser();
        await store.SetUserNameAsync(user, "Ada", default);
        await store.SetNormalizedUserNameAsync(user, "ADA", default);
        await store.SetNormalizedEmailAsync(user, "ADA@EXAMPLE.ORG", default);
        Assert.True((await store.CreateAsync(user, default)).Succeeded);

        // Lookups go by the normalized name, so "ADA" finds the user created as "Ada".
        var found = await store.FindByNameAsync("ADA", default);
        Assert.Equal(user.Id, found.Id);
        Assert.Equal("Ada", found.UserName);
        Assert.Equal(user.Id, (await store.FindByEmailAsync("ADA@EXAMPLE.ORG", default)).Id);

        await store.AddToRoleAsync(found, "Admin", default);
        // Role checks ignore case. The role is stored upper-cased, as GetRolesAsync returns
        // "ADMIN".
        Assert.True(await store.IsInRoleAsync(found, "admin", default));
        Assert.Equal(["ADMIN"], await store.GetRolesAsync(found, default));
        Assert.Single(await store.GetUsersInRoleAsync("Admin", default));

        await store.IncrementAccessFailedCountAsync(found, default);
        // The incremented count is read back only after UpdateAsync has stored it.
        Assert.True((await store.UpdateAsync(found, default)).Succeeded);
        Assert.Equal(1, (await store.FindByIdAsync(user.Id, default)).AccessFailedCount);

        Assert.True((await store.DeleteAsync(found, default)).Succeeded);
        Assert.Null(await store.FindByIdAsync(user.Id, default));
        Assert.Empty(store.Users);
        // Deleting the user also drops its role membership.
        Assert.Empty(await store.GetUsersInRoleAsync("Admin", default));
    }

    [Fact]
    public async Task DuplicateNameAndMissingUserFail()
    {
        var storage = new SqliteIdentityStorage(Path.Combine(Dir, "identity.db"));
        using var store = new SqliteUserStore<SqliteIdentityUser>(storage);
        var first = new SqliteIdentityUser { NormalizedUserName = "SAME" };
        Assert.True((await store.CreateAsync(first, default)).Succeeded);
        // A second user with the same normalized name fails with a result, not an exception.
        Assert.False((await store.CreateAsync(new SqliteIdentityUser { NormalizedUserName = "SAME" }, default)).Succeeded);
        // Updating a user that was never created fails rather than inserting it.
        Assert.False((await store.UpdateAsync(new SqliteIdentityUser(), default)).Succeeded);
    }
}
