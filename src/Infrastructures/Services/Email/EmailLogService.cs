/*
 * Reads the email send log for a table view, a single-entry view and a success/failure summary.
 * Search and GetSummaryAsync share ApplyFilters, so with the same filter object both work on the
 * same set of rows. Entries are turned into items first, and EmailAccountName is then filled in by
 * EnrichAccountNamesAsync with one account lookup per call, keyed on each item's account id.
 */
using Soldevel.BackEnd.Infrastructures.DTO.Items.Email;
using Soldevel.BackEnd.Infrastructures.DTO.Profiles;
using Lada.Framework.Data.Domains.Email;
using Lada.Framework.Data.Repositories;
using Lada.Framework.DTO.SmartTable;
using Lada.Framework.Infrastructures.Helpers;
using Microsoft.EntityFrameworkCore;

namespace Soldevel.BackEnd.Infrastructures.Services.Email;

public class EmailLogService : IEmailLogService
{
    private readonly IRepository<EmailLog> _emailLogRepository;
    private readonly IRepository<EmailAccount> _emailAccountRepository;

    public EmailLogService(
        IRepository<EmailLog> emailLogRepository,
        IRepository<EmailAccount> emailAccountRepository)
    {
        _emailLogRepository = emailLogRepository;
        _emailAccountRepository = emailAccountRepository;
    }

    public async Task<SmartTableResult<EmailLogItem>> Search(SmartTableParam param)
    {
        var query = _emailLogRepository.Query();

        if (param.Search.PredicateObject != null)
        {
            query = ApplyFilters(query, param.Search.PredicateObject);
        }

        // Any sort the caller sent is replaced, so the table is always ordered newest sent first.
        param.Sort = new Sort
        {
            Predicate = nameof(EmailLog.SentAt),
            Reverse = true
        };

        var gridData = await query
            .ToSmartTableResultAsync(param, x => x.ToItem());

        // Names are filled in after the result is built, so only the rows being returned are
        // looked up.
        await EnrichAccountNamesAsync(gridData.Items);

        return gridData;
    }

    public async Task<EmailLogItem?> GetByIdAsync(Guid id)
    {
        var entity = await _emailLogRepository.Query()
            .FirstOrDefaultAsync(x => x.Id == id);

        if (entity is null)
            return null;

        var item = entity.ToItem();
        // A one-item list lets the single entry reuse the batch lookup.
        await EnrichAccountNamesAsync(new List<EmailLogItem> { item });
        return item;
    }

    public async Task<EmailLogSummaryItem> GetSummaryAsync(SmartTableParam param)
    {
        var query = _emailLogRepository.Query();

        if (param.Search?.PredicateObject != null)
        {
            query = ApplyFilters(query, param.Search.PredicateObject);
        }

        int total = await query.CountAsync();
        // The count runs as a second query over the same filtered query.
        int success = await query.CountAsync(x => x.Status == EmailSendStatus.Sent);
        // Any status other than Sent counts as failed. With 10 matching rows of which 7 are Sent,
        // FailedCount is 3, whatever the other 3 statuses are.
        int failed = total - success;

        return new EmailLogSummaryItem
        {
            Total = total,
            SuccessCount = success,
            FailedCount = failed
        };
    }

    /// <summary>
    /// The keyword, recipient, status and sent-date filters that Search and GetSummaryAsync both
    /// apply, so the summary counts the same rows the list shows.
    /// </summary>
    private static IQueryable<EmailLog> ApplyFilters(IQueryable<EmailLog> query, dynamic predicate)
    {
        // Each filter that is present narrows the query further, so filters combine with AND, and
        // a null member adds no filter.
        if (predicate.Keyword != null)
        {
            // The term and the columns are both lowercased, so matching ignores case, and a hit in
            // either the recipient or the subject is enough.
            string keyword = ((string)predicate.Keyword).Trim().ToLower();
            query = query.Where(x =>
                x.ToEmail.ToLower().Contains(keyword) ||
                x.Subject.ToLower().Contains(keyword));
        }

        if (predicate.ToEmail != null)
        {
            string toEmail = ((string)predicate.ToEmail).Trim().ToLower();
            query = query.Where(x => x.ToEmail.ToLower().Contains(toEmail));
        }

        if (predicate.Status != null)
        {
            int status = (int)predicate.Status;
            query = query.Where(x => (int)x.Status == status);
        }

        // The date range is applied only when both ends are given, so a lone start or end is
        // ignored. Both bounds are inclusive.
        if (predicate.SentStart != null && predicate.SentEnd != null)
        {
            DateTimeOffset startParam = DateTimeHelper.StartOfDay(predicate.SentStart);
            DateTimeOffset endParam = DateTimeHelper.EndOfDay(predicate.SentEnd);
            query = query.Where(x => x.SentAt >= startParam && x.SentAt <= endParam);
        }
        return query;
    }

    private async Task EnrichAccountNamesAsync(IEnumerable<EmailLogItem> items)
    {
        // Distinct ids keep the lookup to one row per account even when many items share it.
        var accountIds = items
            .Where(x => x.EmailAccountId.HasValue)
            .Select(x => x.EmailAccountId!.Value)
            .Distinct()
            .ToList();

        // No query is sent when no item carries an account id.
        if (accountIds.Count == 0)
            return;

        var accounts = await _emailAccountRepository.Query()
            .Where(x => accountIds.Contains(x.Id))
            .ToDictionaryAsync(x => x.Id, x => x.Name);

        foreach (var item in items)
        {
            // Items whose account id matches no account keep their current name.
            if (item.EmailAccountId.HasValue && accounts.TryGetValue(item.EmailAccountId.Value, out string? name))
            {
                item.EmailAccountName = name;
            }
        }
    }
}
