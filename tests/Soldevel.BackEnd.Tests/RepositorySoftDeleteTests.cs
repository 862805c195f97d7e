/*
 * Tests the repository's two kinds of delete against the shared Postgres fixture. Each test names
 * its rows with a fresh GUID so that other rows in the shared database never match its filters.
 * Each test checks the result through a second context, so what it sees comes from the stored rows
 * and not from entities the writing context still tracks.
 */
using Lada.Framework.Data.Domains.Identity;
using Lada.Framework.Data.Repositories;
using Microsoft.EntityFrameworkCore;

namespace Soldevel.BackEnd.Tests;

/// <summary>Query hides rows flagged IsDeleted, QueryAll shows them; DeleteAsync flags, RemoveAsync removes.</summary>
[Collection(PostgresCollection.Name)]
public class RepositorySoftDeleteTests(PostgresDatabase database)
{
    [Fact]
    public async Task Query_skips_soft_deleted_rows_and_QueryAll_keeps_them()
    {
        // The "N" format gives 32 hex digits without hyphens, which makes the name unique to this
        // run.
        var tag = Guid.NewGuid().ToString("N");
        using var context = database.CreateContext();
        var repository = new Repository<Permission>(context);
        var kept = new Permission { Name = tag };
        var deleted = new Permission { Name = tag };
        await repository.InsertAsync(new[] { kept, deleted });

        // One entity was passed in, so the test expects a result of 1.
        Assert.Equal(1, await repository.DeleteAsync(deleted));

        using var fresh = database.CreateContext();
        var reader = new Repository<Permission>(fresh);
        Assert.Equal(new[] { kept.Id }, await reader.Query().Where(p => p.Name == tag).Select(p => p.Id).ToListAsync());
        // QueryAll counts both the kept row and the flagged row, giving 2. Query above returned
        // only kept.Id.
        Assert.Equal(2, await reader.QueryAll().CountAsync(p => p.Name == tag));
    }

    [Fact]
    public async Task RemoveAsync_deletes_the_row_even_when_already_flagged()
    {
        var tag = Guid.NewGuid().ToString("N");
        using var context = database.CreateContext();
        var repository = new Repository<Permission>(context);
        var permission = new Permission { Name = tag, IsDeleted = true };
        await repository.InsertAsync(permission);

        await repository.RemoveAsync(await repository.QueryAll().Where(p => p.Name == tag).ToListAsync());

        using var fresh = database.CreateContext();
        // Reads the Permissions set directly rather than through a repository, so the check does
        // not depend on Query's filter.
        Assert.False(await fresh.Permissions.AnyAsync(p => p.Name == tag));
    }
}
