/*
 * Tests the two SmartTable paging paths over a filtered repository query. ToSmartTableResultAsync
 * takes a 1-based PageIndex and a PageSize. SmartTableSearch takes a 0-based Start offset and a
 * Number, and hands back Data as a query that has not yet run. Every test filters by its own
 * Description tag. Query also drops the flagged "c", so the six visible rows are a, b, d, e, f and
 * g. Counts, page numbers and From/To are all worked out from those six rows.
 */
using Lada.Framework.Data.Domains.Identity;
using Lada.Framework.Data.Repositories;
using Lada.Framework.DTO.SmartTable;
using Microsoft.EntityFrameworkCore;

namespace Soldevel.BackEnd.Tests;

/// <summary>
/// A service's SmartTable search through a repository: the service filters, the count is of the
/// filtered rows (soft-deleted ones left out by Query), then sort and page apply.
/// </summary>
[Collection(PostgresCollection.Name)]
public class SmartTableRepositoryTests(PostgresDatabase database)
{
    /// <summary>
    /// Returns the repository with its context still open, so the caller queries through the same
    /// context that inserted the rows.
    /// </summary>
    private async Task<(Repository<Permission> Repository, string Tag)> SeedAsync()
    {
        var tag = Guid.NewGuid().ToString("N");
        var context = database.CreateContext();
        var repository = new Repository<Permission>(context);
        // Seven rows of this test, "c" flagged deleted, plus one of another tag.
        await repository.InsertAsync(new[] { "e", "a", "g", "c", "b", "f", "d" }
            .Select(n => new Permission { Name = n, Description = tag, IsDeleted = n == "c" }));
        // This row shares the name "a" with a tagged row. It is left out only because its
        // Description differs.
        await repository.InsertAsync(new Permission { Name = "a", Description = "other" });
        return (repository, tag);
    }

    /// <summary>
    /// Builds a request with a sort column and a 1-based page.
    /// </summary>
    private static SmartTableParam Param(string predicate, bool reverse, int pageIndex, int pageSize) => new()
    {
        Sort = new Sort { Predicate = predicate, Reverse = reverse },
        Pagination = new Pagination { PageIndex = pageIndex, PageSize = pageSize }
    };

    [Fact]
    public async Task Pages_the_filtered_rows_in_the_requested_order()
    {
        var (repository, tag) = await SeedAsync();
        var query = repository.Query().Where(p => p.Description == tag);

        // Sorted ascending, the rows are a, b, d, e, f, g. Page 1 of size 4 is a, b, d, e, and
        // page 2 is f, g. ceil(6/4) gives 2 pages, and From/To are the 1-based positions 5 and 6.
        var page2 = await query.ToSmartTableResultAsync(Param("name", false, 2, 4), p => p.Name);

        Assert.Equal(6, page2.TotalRecord);
        Assert.Equal(2, page2.NumberOfPages);
        Assert.Equal(new[] { "f", "g" }, page2.Items);
        Assert.Equal((5, 6), (page2.From, page2.To));

        // "Name" here and "name" above both sort by the name column. Reversed, page 1 holds the
        // last four names in descending order.
        var reversed = await query.ToSmartTableResultAsync(Param("Name", true, 1, 4), p => p.Name);
        Assert.Equal(new[] { "g", "f", "e", "d" }, reversed.Items);
        Assert.Equal((1, 4), (reversed.From, reversed.To));
    }

    [Fact]
    public async Task Without_paging_or_a_known_sort_returns_every_filtered_row()
    {
        var (repository, tag) = await SeedAsync();
        // The request below applies no valid sort, so OrderBy Id fixes the expected order as
        // insertion order without "c".
        var query = repository.Query().Where(p => p.Description == tag).OrderBy(p => p.Id);

        // There is no Pagination and the predicate matches no column, so every filtered row comes
        // back in the query's own order.
        var all = await query.ToSmartTableResultAsync(new SmartTableParam { Sort = new Sort { Predicate = "NoSuchColumn" } }, p => p.Name);

        Assert.Equal(new[] { "e", "a", "g", "b", "f", "d" }, all.Items);
        Assert.Equal(6, all.TotalRecord);
    }

    [Fact]
    public async Task A_page_past_the_end_is_empty_but_keeps_the_count()
    {
        var (repository, tag) = await SeedAsync();

        // Page 5 of size 4 would begin at position 17, well past the 6 rows.
        var page = await repository.Query().Where(p => p.Description == tag)
            .ToSmartTableResultAsync(Param("Name", false, 5, 4), p => p.Name);

        Assert.Empty(page.Items);
        Assert.Equal(6, page.TotalRecord);
        // From and To are both 0 when the page holds nothing.
        Assert.Equal((0, 0), (page.From, page.To));
    }

    [Fact]
    public async Task SmartTableSearch_pages_by_the_tables_offset_only_when_paging_is_on()
    {
        var (repository, tag) = await SeedAsync();
        var query = repository.Query().Where(p => p.Description == tag);
        // Builds the same request with paging switched on or off. Start 2 skips a and b.
        SmartTableParam Request(bool paging) => new()
        {
            Search = new Search { IsEnablePaging = paging },
            Sort = new Sort { Predicate = "Name" },
            Pagination = new Pagination { Start = 2, Number = 2 }
        };

        var paged = query.SmartTableSearch(Request(true));
        var unpaged = query.SmartTableSearch(Request(false));

        Assert.Equal(new[] { "d", "e" }, await paged.Data.Select(p => p.Name).ToListAsync());
        // 6 rows at 2 per page gives 3 pages. From is Start + 1 = 3 and To is 4.
        Assert.Equal((6, 3, 3, 4), (paged.TotalRecord, paged.NumberOfPages, paged.From, paged.To));
        // With paging off, Start and Number are ignored and Data yields all 6 rows.
        Assert.Equal(6, await unpaged.Data.CountAsync());
    }
}
