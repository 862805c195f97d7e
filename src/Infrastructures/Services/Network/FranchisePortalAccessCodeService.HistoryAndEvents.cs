/*
 * Part of the access-code service that serves the history and visit-event views and holds the
 * shared helpers its other operations use. Both read methods first check the id against
 * ScopedAsync(actor) and return null when the code is outside the caller's scope, so callers
 * cannot tell a missing code from one they cannot see. Writes go through SaveWithHistoryAsync,
 * which stores the change and its History row in one transaction. Fill and ToHistoryItem map
 * entities to response items, and NewCodeAsync, CodeDaysAsync and NormalizeProvinceCodes prepare
 * values before a code is saved.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Network;
using Lada.Framework.Data.Domains.Network;
using Lada.Framework.Data.Enums;
using Lada.Framework.Data.Mappings.DbContexts;
using Lada.Framework.Data.Repositories;
using Lada.Framework.Infrastructures.Helpers;
using Lada.Framework.Infrastructures.Services;
using Lada.Framework.Infrastructures.Services.Network;
using Microsoft.EntityFrameworkCore;

namespace Soldevel.BackEnd.Infrastructures.Services.Network
{
    public partial class FranchisePortalAccessCodeService : IFranchisePortalAccessCodeService
    {
        /// <summary>
        /// Matches a leading 0 followed by 9 or 10 digits, so the whole value is 10 or 11
        /// characters with no spaces or plus sign.
        /// </summary>
        private static readonly Regex PhoneRegex = new(@"^0\d{9,10}$", RegexOptions.Compiled);
        /// <summary>
        /// Each province code must be 1 to 16 ASCII letters or digits, which also keeps commas out
        /// of the joined list.
        /// </summary>
        private static readonly Regex ProvinceCodeRegex = new(@"^[0-9A-Za-z]{1,16}$", RegexOptions.Compiled);

        public async Task<List<FranchisePortalAccessHistoryItem>> GetHistoryAsync(int id, FranchisePortalActor actor)
        {
            System.Linq.IQueryable<FranchisePortalAccessCode> scoped = await ScopedAsync(actor);
            // Only an id visible in the actor's scope is allowed through; otherwise null is
            // returned before any history is read.
            if (!await scoped.AnyAsync(x => x.Id == id))
            {
                return null;
            }

            // Newest first, with Id breaking ties between rows that share a CreatedTime, and
            // capped at MaxHistoryRows, so older rows beyond the cap are not returned.
            List<FranchisePortalAccessHistory> rows = await _historyRepository.Query().AsNoTracking()
                .Where(h => h.AccessCodeId == id)
                .OrderByDescending(h => h.CreatedTime).ThenByDescending(h => h.Id)
                .Take(MaxHistoryRows).ToListAsync();
            return rows.Select(ToHistoryItem).ToList();
        }

        public async Task<FranchisePortalEventsItem> GetEventsAsync(int id, int pageIndex, int pageSize,
            FranchisePortalActor actor)
        {
            System.Linq.IQueryable<FranchisePortalAccessCode> scoped = await ScopedAsync(actor);
            if (!await scoped.AnyAsync(x => x.Id == id))
            {
                return null;
            }

            // A non-positive pageSize falls back to DefaultPageSize and a large one is capped; for
            // example pageIndex 0 with pageSize 500 gives page 1 with MaxPageSize rows.
            int size = pageSize > 0 ? Math.Min(pageSize, MaxPageSize) : DefaultPageSize;
            int index = Math.Max(1, pageIndex);
            System.Linq.IQueryable<FranchisePortalEvent> events = _dbContext.FranchisePortalEvents.AsNoTracking();
            System.Linq.IQueryable<FranchisePortalEvent> timeline =
                FranchisePortalEventQueries.Timeline(events, id);
            // The total is counted on the unpaged timeline so TotalRecord covers every event, not
            // just this page.
            int total = await timeline.CountAsync();
            List<FranchisePortalEvent> rows = await timeline
                .Skip((index - 1) * size).Take(size).ToListAsync();

            List<FranchisePortalSectionTotalRow> totals = await FranchisePortalEventQueries
                .SectionTotals(events, id)
                .ToListAsync();
            // Section ids from this page and from all section totals are merged and de-duplicated,
            // so one query loads every title needed; the query is skipped when there are none.
            List<int> sectionIds = rows.Where(r => r.SectionId != null).Select(r => r.SectionId.Value)
                .Concat(totals.Select(t => t.SectionId)).Distinct().ToList();
            List<FranchisePortalSection> sections = sectionIds.Count == 0
                ? new List<FranchisePortalSection>()
                : await _sectionRepository.QueryAll().AsNoTracking()
                    .Where(s => sectionIds.Contains(s.Id)).ToListAsync();
            // A section id with no matching section row gets a null title through
            // GetValueOrDefault.
            Dictionary<int, string> titles = sections.ToDictionary(s => s.Id, s => s.Title);
            Dictionary<int, int> orders = sections.ToDictionary(s => s.Id, s => s.SortOrder);
            return new FranchisePortalEventsItem
            {
                Items = rows.Select(e =>
                {
                    return new FranchisePortalEventItem
                    {
                        Id = e.Id,
                        VisitId = e.VisitId,
                        SectionId = e.SectionId,
                        SectionTitle = e.SectionId is int sid ? titles.GetValueOrDefault(sid) : null,
                        EventType = e.EventType,
                        EventTypeName = EnumHelper.GetDescription(e.EventType),
                        Detail = e.Detail,
                        DurationSec = e.DurationSec,
                        At = e.At,
                    };
                }).ToList(),
                TotalRecord = total,
                PageIndex = index,
                PageSize = size,
                SectionTotals = totals
                    .OrderBy(t => orders.GetValueOrDefault(t.SectionId, int.MaxValue))
                    .ThenBy(t => t.SectionId)
                    .Select(t => new FranchisePortalSectionTotalItem
                    {
                        SectionId = t.SectionId,
                        SectionTitle = titles.GetValueOrDefault(t.SectionId),
                        DurationSec = t.DurationSec,
                        OpenCount = t.OpenCount,
                    }).ToList(),
            };
        }

        private static FranchisePortalAccessCodeCreateResult CreateFailed(string message)
        {
            return new FranchisePortalAccessCodeCreateResult { Result = Lada.Framework.DTO.Result.Failed, Message = message };
        }

        private async Task<string> NewCodeAsync()
        {
            // Tries at most five random codes; uniqueness is checked against stored hashes because
            // only the hash of a code is kept, and null comes back if all five collide.
            for (int attempt = 0; attempt < 5; attempt++)
            {
                string code = FranchisePortalAccessRules.GenerateCode();
                string hash = _codeHasher.Hash(code);
                if (!await _repository.QueryAll().AnyAsync(x => x.CodeHash == hash))
                {
                    return code;
                }
            }

            return null;
        }

        private async Task<int> CodeDaysAsync()
        {
            string raw = await _appConfigService.GetConfigValueAsync(CodeDaysConfigKey);
            // Falls back to 7 days when the setting is missing, not a number, below 1 or above
            // MaxCodeDays; for example "0" gives 7.
            return int.TryParse(raw, out int days) && days >= 1 && days <= MaxCodeDays ? days : 7;
        }

        private static (string value, string error) NormalizeProvinceCodes(System.Collections.Generic.IEnumerable<string> codes)
        {
            // Trims entries, drops blanks, and removes duplicates case-insensitively, keeping the
            // first spelling; for example [" hn", "HN", "", "sg"] becomes ["hn", "sg"].
            var normalized = (codes ?? System.Linq.Enumerable.Empty<string>())
                .Select(code => (code ?? string.Empty).Trim())
                .Where(code => code.Length > 0)
                .Distinct(System.StringComparer.OrdinalIgnoreCase)
                .ToList();

            if (normalized.Count == 0)
            {
                // An empty or null input yields neither a value nor an error, so the caller stores
                // null.
                return (null, null);
            }

            if (normalized.Count > MaxProvinceCodes
                || normalized.Any(code => !ProvinceCodeRegex.IsMatch(code)))
            {
                return (null, "Danh sách tỉnh không hợp lệ.");
            }

            string csv = string.Join(',', normalized);
            // The length check applies to the joined text, so a list of valid codes can still be
            // rejected as too long.
            return csv.Length <= MaxProvinceCodesLength
                ? (csv, null)
                : (null, "Danh sách tỉnh quá dài.");
        }

        /// <summary>
        /// Runs save and the history insert in one transaction. buildHistory is called only after
        /// save succeeds, so it sees whatever save changed.
        /// </summary>
        private async Task<bool> SaveWithHistoryAsync(
            System.Func<Task<bool>> save,
            System.Func<FranchisePortalAccessHistory> buildHistory)
        {
            using var transaction = _repository.BeginTransaction();
            try
            {
                bool ok = await save();
                // A false result rolls back and skips the history row, so a failed change leaves
                // no audit entry.
                if (!ok)
                {
                    transaction.Rollback();
                    return false;
                }

                await _historyRepository.InsertAsync(buildHistory());
                transaction.Commit();
                return true;
            }
            catch
            {
                // Any exception rolls back both writes and is rethrown unchanged to the caller.
                transaction.Rollback();
                throw;
            }
        }

        private static FranchisePortalAccessHistory History(
            int accessCodeId,
            FranchisePortalAccessHistoryAction action,
            FranchisePortalActor actor,
            DateTimeOffset at,
            params System.Collections.Generic.IReadOnlyCollection<string> detail)
        {
            return new FranchisePortalAccessHistory
            {
                AccessCodeId = accessCodeId,
                Action = action,
                Detail = detail != null && detail.Count > 0 ? string.Join('\n', detail) : null,
                CreatedTime = at,
                UpdatedTime = at,
                CreatedBy = actor.UserId,
                CreatedByUserName = actor.UserName,
                UpdatedBy = actor.UserId,
                UpdatedByUserName = actor.UserName,
            };
        }

        private static FranchisePortalAccessHistoryItem ToHistoryItem(FranchisePortalAccessHistory history)
        {
            return new FranchisePortalAccessHistoryItem
            {
                Id = history.Id,
                Action = history.Action,
                ActionName = EnumHelper.GetDescription(history.Action),
                Detail = history.Detail,
                ByUserId = history.CreatedBy,
                ByUserName = history.CreatedByUserName,
                At = history.CreatedTime,
            };
        }

        private sealed record PriceSummary(string State, string Label, string ProvinceName);

        /// <summary>
        /// The generic parameter lets derived item types be filled and returned as their own type
        /// without a cast.
        /// </summary>
        private static T Fill<T>(
            T item,
            FranchisePortalAccessCode accessCode,
            DateTimeOffset now,
            int unlockedCount,
            int activeSectionCount)
            where T : FranchisePortalAccessCodeItem
        {
            // The state is computed once against the given now and used for both State and
            // StateName.
            string state = FranchisePortalAccessCodeStates.Of(accessCode, now);
            item.Id = accessCode.Id;
            item.CodePrefix = accessCode.CodePrefix;
            item.FranchiseLeadId = accessCode.FranchiseLeadId;
            item.FranchiseLeadCode = accessCode.FranchiseLeadId is int lead
                ? FranchiseLeadOptions.FormatRegistrationCode(lead)
                : null;
            item.CustomerName = accessCode.CustomerName;
            item.CustomerPhone = accessCode.CustomerPhone;
            item.State = state;
            // StateName is read from the Labels indexer using the computed state.
            item.StateName = FranchisePortalAccessCodeStates.Labels[state];
            item.ExpiresAt = accessCode.ExpiresAt;
            item.RevokedAt = accessCode.RevokedAt;
            item.RevokedByUserName = accessCode.RevokedByUserName;
            item.RevokedReason = accessCode.RevokedReason;
            item.ProvinceCodes = FranchisePortalAccessRules.ProvinceCodeList(accessCode.ProvinceCodes).ToList();
            item.Note = accessCode.Note;
            item.LastAccessAt = accessCode.LastAccessAt;
            item.AccessCount = accessCode.AccessCount;
            item.QuestionCount = accessCode.QuestionCount;
            item.UnlockedCount = unlockedCount;
            item.ActiveSectionCount = activeSectionCount;
            item.CreatedTime = accessCode.CreatedTime;
            item.CreatedByUserName = accessCode.CreatedByUserName;
            return item;
        }

        private static string FormatTime(DateTimeOffset value)
        {
            // Shown in UTC+7 regardless of the stored offset; for example 01:30 UTC is formatted
            // as 08:30 on the same day.
            return value.ToOffset(TimeSpan.FromHours(7)).ToString("dd/MM/yyyy HH:mm");
        }

        private static string TrimToNull(string value)
        {
            // Whitespace-only input becomes null, so blank optional text is stored as null rather
            // than as an empty string.
            return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
        }
    }
}
