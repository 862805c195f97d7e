/*
 * Reads one access code's chat transcript. It first checks that the code is visible to the actor.
 * It then counts and pages the code's non-deleted messages, newest first, and counts today's
 * questions. Finally it adds the daily question limit from configuration. A private helper maps
 * province ids to names. All queries run without change tracking.
 */
using Soldevel.BackEnd.Infrastructures.DTO.Items.Network;
using AutoMapper;
using Lada.Framework.Data.Domains.BaseEntities;
using Lada.Framework.Data.Domains.Categories;
using Lada.Framework.Data.Domains.Network;
using Lada.Framework.Infrastructures.Helpers;
using Lada.Framework.Infrastructures.Services.Network;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;

namespace Soldevel.BackEnd.Infrastructures.Services.Network;

public partial class FranchisePortalAccessCodeService : IFranchisePortalAccessCodeService
{
    #region Chat transcript

    public async Task<FranchisePortalChatTranscriptItem?> GetChatAsync(int id, int pageIndex, int pageSize, FranchisePortalActor actor)
    {
        // The lookup goes through the query ScopedAsync gives for this actor, so an id not found
        // there returns null before any message is read.
        var owned = await (await ScopedAsync(actor)).AsNoTracking()
            .Where(x => x.Id == id).Select(x => new { x.Id, x.QuestionCount }).FirstOrDefaultAsync();
        if (owned == null) return null;

        // A non-positive pageSize falls back to DefaultPageSize, a larger one is capped at
        // MaxPageSize, and pageIndex is at least 1; e.g. pageIndex 3 with size 20 skips 40
        // messages.
        var pageSizeSafe = pageSize > 0 ? Math.Min(pageSize, MaxPageSize) : DefaultPageSize;
        var pageIndexSafe = Math.Max(1, pageIndex);

        var messageSet = _dbContext.Set<FranchisePortalChatMessage>()
            .AsNoTracking();
        var baseQuery = messageSet
            .Where(m => m.AccessCodeId == id && !m.IsDeleted);

        var totalRecord = await baseQuery.CountAsync();
        // Id breaks ties between messages with the same At, so paging stays stable across
        // requests.
        var messages = await baseQuery
            .OrderByDescending(m => m.At)
            .ThenByDescending(m => m.Id)
            .Skip((pageIndexSafe - 1) * pageSizeSafe)
            .Take(pageSizeSafe)
            .ToListAsync();

        // Counts on the whole message set from the start of the current day, not on the page just
        // loaded.
        var questionsToday = await FranchisePortalAiRules
            .QuestionsSince(messageSet, id, FranchisePortalAiRules.DayStart(DateTimeOffset.Now))
            .CountAsync();

        var result = new FranchisePortalChatTranscriptItem
        {
            Items = messages.Select(m => new FranchisePortalChatMessageItem
            {
                Id = m.Id, Role = m.Role, RoleName = m.Role.GetDescription(),
                Content = m.Content, Status = m.Status, StatusName = m.Status.GetDescription(),
                AnswerToId = m.AnswerToId, Model = m.Model, InputTokens = m.InputTokens,
                OutputTokens = m.OutputTokens, LatencyMs = m.LatencyMs, At = m.At,
            }).ToList(),
            TotalRecord = totalRecord,
            PageIndex = pageIndexSafe,
            PageSize = pageSizeSafe,
            QuestionCount = owned.QuestionCount,
            QuestionsToday = questionsToday,
        };
        // The raw config string is turned into a number by ParseMaxQuestionsPerDay.
        var maxAiQuestions = await _appConfigService.GetConfigValueAsync("FranchisePortal.Ai.MaxQuestionsPerDay");
        result.MaxQuestionsPerDay = FranchisePortalAiRules.ParseMaxQuestionsPerDay(maxAiQuestions);
        return result;
    }

    #endregion

    #region Province names

    private async Task<Dictionary<int, string>> ProvinceNamesAsync(IEnumerable<int> provinceIds)
    {
        var ids = provinceIds.Distinct().ToList();
        var provinceNames = await _locationRepository.Query().AsNoTracking()
            .Where(l => ids.Contains(l.Id))
            .Select(l => new { l.Id, l.Name })
            .ToListAsync();
        // Ids with no matching location are left out of the dictionary, and null names become
        // empty strings.
        return provinceNames.ToDictionary(l => l.Id, l => l.Name ?? string.Empty);
    }

    #endregion
}
