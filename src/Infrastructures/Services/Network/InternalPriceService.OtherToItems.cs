/*
 * Builds list items for internal price versions, adding to each version its cell totals, agency
 * names and the code of the version it was copied from. Up to three batched lookups run first:
 * cell flags, agency names and source version codes. Each lookup is skipped when its id list is
 * empty. The items are then assembled in memory from those dictionaries, so the number of queries
 * does not grow with the number of versions.
 */
using AutoMapper;
using Lada.Framework.Data;
using Lada.Framework.Data.Domains.Network;
using Lada.Framework.DTO;
using Lada.Framework.Helpers;
using Lada.Framework.Infrastructures.BackgroundTasks;
using Lada.Framework.Infrastructures.Services.Audit;
using Lada.Framework.Infrastructures.Services.Network;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Network;
using Soldevel.BackEnd.Infrastructures.DTO.Network;
using Microsoft.EntityFrameworkCore;

namespace Soldevel.BackEnd.Infrastructures.Services.Network;

public partial class InternalPriceService : IInternalPriceService
{
    /// <summary>
    /// Precondition: infos must hold an entry for every version id, because the mapping indexes it
    /// directly and a missing key throws KeyNotFoundException.
    /// </summary>
    async Task<List<InternalPriceVersionItem>> InternalPriceVersionInfoQueryAsync(List<InternalPriceVersion> versions, Dictionary<int, InternalPriceVersionInfo> infos)
    {
        var ids = versions.Select(v => v.Id).ToList();

        // Chỉ lấy VersionId + cờ IsOverridden của cells (không load entity đầy đủ),
        // rồi GroupBy + Count trong bộ nhớ.
        var stats = ids.Count == 0
            ? new Dictionary<int, (int Cells, int Overridden)>()
            : (await _cellRepo.Query()
                .Where(c => ids.Contains(c.VersionId))
                .Select(c => new { c.VersionId, c.IsOverridden })
                .ToListAsync())
                .GroupBy(c => c.VersionId)
                .ToDictionary(g => g.Key, g => (Cells: g.Count(), Overridden: g.Count(c => c.IsOverridden)));
        
        // Agencies shared by several versions are fetched once; the display name falls back from
        // Name to Code to the id as text.
        var agencyIds = infos.Values.SelectMany(i => i.AgencyIds).Distinct().ToList();
        var agencyNames = agencyIds.Count == 0
            ? new Dictionary<int, string>()
            : await _agencyRepo.Query()
                .Where(a => agencyIds.Contains(a.Id))
                .ToDictionaryAsync(a => a.Id, a => a.Name ?? a.Code ?? a.Id.ToString());
        // Only versions that reference a source version contribute ids; a source id with no
        // matching row leaves SourceVersionCode null.
        var sourceIds = versions.Where(v => v.SourceVersionId.HasValue).Select(v => v.SourceVersionId!.Value).Distinct().ToList();
        var sourceCodes = sourceIds.Count == 0
            ? new Dictionary<int, string>()
            : await _versionRepo.QueryAll().Where(v => sourceIds.Contains(v.Id)).ToDictionaryAsync(v => v.Id, v => v.VersionCode);
        // Captured once so every item's IsCurrent is judged against the same date.
        var today = Today;
        // Versions with no cells get 0 for both counts. Agency ids without a fetched name are
        // dropped from AgencyNames, so it can be shorter than AgencyIds and not aligned with it by
        // position.
        var data = versions.Select(v => new InternalPriceVersionItem
        {
            Id = v.Id,
            VersionCode = v.VersionCode,
            PriceKind = v.PriceKind,
            EffectiveDate = v.EffectiveDate,
            ExpireDate = v.ExpireDate,
            ApplyMode = v.ApplyMode,
            SourceType = v.SourceType,
            SourceVersionId = v.SourceVersionId,
            SourceVersionCode = v.SourceVersionId.HasValue && sourceCodes.TryGetValue(v.SourceVersionId.Value, out var sc) ? sc : null,
            AnchorWeightGram = v.AnchorWeightGram,
            IsPublic = v.IsPublic,
            IsDefault = v.IsDefault,
            IsActive = v.IsActive,
            Note = v.Note,
            IsCurrent = v.IsCurrentAt(today),
            CellsCount = stats.TryGetValue(v.Id, out var s) ? s.Cells : 0,
            OverriddenCount = stats.TryGetValue(v.Id, out var s2) ? s2.Overridden : 0,
            AgencyIds = infos[v.Id].AgencyIds,
            AgencyNames = infos[v.Id].AgencyIds.Where(agencyNames.ContainsKey).Select(id => agencyNames[id]).ToList(),
            CreatedAt = v.CreatedAt,
            UpdatedAt = v.UpdatedAt
        }).ToList();
        return data;
    }
}
