/*
 * Turns stored price versions, cells, frame diffs and balance rows into response items, and holds
 * the small helpers the write paths use. ItemAsync builds one version item by loading every
 * version of the same kind, passing that set to LoadInfosAsync, and handing the result to
 * ToItemsAsync. ToItemsAsync gathers cell counts, source version codes and agency names in batched
 * queries before it maps each version with the shared lookups. The cell helpers order cells by
 * SortOrder, then Id, so lists and matrix headers come out in a stable order. IsStale and Stamp
 * support saves: one checks an expected update time, the other fills in audit fields.
 */
using System.Globalization;
using AutoMapper;
using Soldevel.BackEnd.Infrastructures.DTO;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Network;
using Soldevel.BackEnd.Infrastructures.Services;
using Lada.Framework.Data.Domains.Categories;
using Lada.Framework.Data.Domains.Network;
using Lada.Framework.Data.Enums;
using Lada.Framework.Data.Repositories;
using Lada.Framework.Infrastructures.Services.Network;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;

namespace Soldevel.BackEnd.Infrastructures.Services.Network;

public partial class InternalPriceService : IInternalPriceService
{
    private async Task<InternalPriceVersionItem> ItemAsync(InternalPriceVersion version)
    {
        // LoadInfosAsync is given all versions of this kind, not just the one being shown, so its
        // infos are built against the whole set.
        var all = await _versionRepo.Query()
            .Where(v => v.Kind == version.Kind)
            .ToListAsync();
        // Đảm bảo version vừa sửa đủ mặt dù chưa lưu (preview trong request ghi)
        if (all.All(v => v.Id != version.Id))
        {
            all.Add(version);
        }

        var infos = await LoadInfosAsync(all);
        var list = await ToItemsAsync(new List<InternalPriceVersion> { version }, infos);
        // Single cannot fail here, since exactly one version was passed in and Select yields one
        // item per version.
        return list.Single();
    }

    private async Task<List<InternalPriceVersionItem>> ToItemsAsync(
        List<InternalPriceVersion> versions,
        Dictionary<int, InternalPriceVersionInfo> infos)
    {
        // With no ids the cell query is skipped. A version that has no cells gets no entry in
        // stats. For example, a version with 10 cells, 3 of them overridden, maps to (10, 3).
        var ids = versions.Select(v => v.Id).ToList();
        // Cells and hand-corrected cells are counted per version in one query.
        var stats = ids.Count == 0
            ? new Dictionary<int, (int Cells, int Overridden)>()
            : (await _cellRepo.Query().Where(c => ids.Contains(c.VersionId))
                    .Select(c => new { c.VersionId, c.IsOverridden })
                    .ToListAsync())
                .GroupBy(c => c.VersionId)
                .ToDictionary(g => g.Key, g => (Cells: g.Count(), Overridden: g.Count(c => c.IsOverridden)));
        // Source codes are looked up only for versions copied from another, and each source id is
        // fetched once even if several versions share it.
        var sourceIds = versions.Where(v => v.SourceVersionId.HasValue).Select(v => v.SourceVersionId!.Value).Distinct().ToList();
        var sourceCodes = sourceIds.Count == 0
            ? new Dictionary<int, string>()
            : await _versionRepo.QueryAll().Where(v => sourceIds.Contains(v.Id)).ToDictionaryAsync(v => v.Id, v => v.VersionCode);

        var names = new Dictionary<int, string>();
        // Agency names for every info are gathered into one lookup, and a null name becomes empty.
        // When no info lists agencies, the query is skipped and names stays empty.
        var allAgencyIds = infos.Values.SelectMany(i => i.AgencyIds).Distinct().ToList();
        if (allAgencyIds.Count > 0)
        {
            names = (await _agencyRepo.QueryAll().Where(a => allAgencyIds.Contains(a.Id))
                    .Select(a => new { a.Id, a.Name })
                    .ToListAsync())
                .ToDictionary(x => x.Id, x => x.Name ?? string.Empty);
        }

        // Today is read once, so every item in the batch is judged against the same date.
        var today = Today;
        return versions.Select(v => ToVersionItem(v, infos, today, stats, names, sourceCodes)).ToList();
    }

    /// <summary>
    /// Network scope gets a fixed label. Any other scope lists the agency count and the first three
    /// names. For example, ids [5, 9, 12, 20] with names known only for 5 and 9 give "4 bưu cục: A,
    /// B, #12, …", where an unknown id shows as "#id".
    /// </summary>
    private static string ScopeLabel(InternalPriceVersionInfo info, Dictionary<int, string> names)
    {
        if (info.ScopeType == InternalPriceScopeType.Network)
        {
            return "Toàn mạng";
        }

        var picked = info.AgencyIds.Select(id => names.TryGetValue(id, out var n) ? n : $"#{id}").ToList();
        var head = string.Join(", ", picked.Take(3));
        return picked.Count > 3
            ? $"{picked.Count} bưu cục: {head}, …"
            : $"{picked.Count} bưu cục: {head}";
    }

    private async Task<List<InternalPriceAgencyOption>> AgencyOptionsAsync(IEnumerable<int> agencyIds)
    {
        // Duplicate ids are removed, and an empty input returns an empty list without a query. The
        // result is sorted by agency name.
        var ids = agencyIds.Distinct().ToList();
        if (ids.Count == 0)
        {
            return new List<InternalPriceAgencyOption>();
        }

        var rows = await _agencyRepo.QueryAll().Where(a => ids.Contains(a.Id))
            .OrderBy(a => a.Name)
            .ToListAsync();
        return rows.Select(ToAgencyOption).ToList();
    }

    /// <summary>
    /// Status is sent both as its raw number and as an IsActive flag, which is true only for
    /// AgencyStatus.Active.
    /// </summary>
    private static InternalPriceAgencyOption ToAgencyOption(Agency a) => new()
    {
        Id = a.Id,
        Code = a.Code ?? string.Empty,
        Name = a.Name ?? string.Empty,
        Status = (int)a.Status,
        IsActive = a.Status == AgencyStatus.Active
    };

    private static List<InternalPriceCellItem> ToCellItems(List<InternalPriceCell> cells,
        IReadOnlyList<InternalPriceFrameEntry> frame)
    {
        // When the frame holds several entries with the same tier key, the first one's BasePrice
        // wins. CurrentBasePrice stays null for a cell whose tier is missing from the current
        // frame.
        var current = frame.GroupBy(e => e.Key).ToDictionary(g => g.Key, g => g.First().BasePrice);
        return cells.OrderBy(c => c.SortOrder).ThenBy(c => c.Id)
            .Select(c =>
            {
                var key = InternalPriceTierKey.Of(c);
                return new InternalPriceCellItem
                {
                    Id = c.Id,
                    RouteId = c.RouteId,
                    RouteName = c.RouteName,
                    PriceType = c.PriceType,
                    MinWeight = c.MinWeight,
                    MaxWeight = c.MaxWeight,
                    StepWeight = c.StepWeight,
                    WeightLabel = key.WeightLabel,
                    BasePrice = c.BasePrice,
                    CurrentBasePrice = current.TryGetValue(key, out var price) ? price : (decimal?)null,
                    Coefficient = c.Coefficient,
                    Value = c.Value,
                    IsOverridden = c.IsOverridden,
                    SortOrder = c.SortOrder
                };
            }).ToList();
    }

    private static (List<InternalPriceMatrixRow> Rows, List<InternalPriceMatrixColumn> Columns)
        BuildMatrix(IEnumerable<InternalPriceCell> cells, IReadOnlyDictionary<int, (int FromKm, int ToKm)> routes)
    {
        // Columns depend only on price type and weight band, never on route, so all routes share
        // one set of columns. A column's unit takes its StepWeight from the first cell in sort
        // order, and quantity-priced columns use a per-order unit instead.
        var ordered = cells.OrderBy(c => c.SortOrder).ThenBy(c => c.Id).ToList();
        var columns = ordered.GroupBy(c => (c.PriceType, c.MinWeight, c.MaxWeight))
            .OrderBy(g => g.Key.PriceType).ThenBy(g => g.Key.MinWeight).ThenBy(g => g.Key.MaxWeight)
            .Select(g => new InternalPriceMatrixColumn
            {
                PriceType = g.Key.PriceType,
                MinWeight = g.Key.MinWeight,
                MaxWeight = g.Key.MaxWeight,
                Label = new InternalPriceTierKey((int?)null, g.Key.PriceType, g.Key.MinWeight, g.Key.MaxWeight).WeightLabel,
                Unit = g.Key.PriceType == PriceType.Quantity
                    ? "đ/đơn"
                    : "đ/" + InternalPriceFrame.FormatKg(g.First().StepWeight) + " kg"
            }).ToList();
        // Rows keep the order in which each route first appears among the sorted cells. Cells with
        // no route form one shared row. Distance bounds are null when the route is missing from
        // the routes map.
        var rows = ordered.GroupBy(c => c.RouteId)
            .Select(g => new InternalPriceMatrixRow
            {
                RouteId = g.Key,
                Label = g.Key == null ? "Mọi dải cự ly" : g.First().RouteName ?? $"Dải {g.Key}",
                DistanceMin = g.Key != null && routes.TryGetValue(g.Key.Value, out var r) ? r.FromKm : (int?)null,
                DistanceMax = g.Key != null && routes.TryGetValue(g.Key.Value, out r) ? r.ToKm : (int?)null
            }).ToList();
        return (rows, columns);
    }

    /// <summary>
    /// Kinds outside the four named cases fall back to the enum name, so a new kind still shows a
    /// label.
    /// </summary>
    private static InternalPriceFrameDiffItem ToDiffItem(InternalPriceFrameDiff d) => new()
    {
        Kind = d.Kind,
        KindName = d.Kind switch
        {
            InternalPriceFrameDiffKind.DroppedFromRef => "Thiếu nấc",
            InternalPriceFrameDiffKind.AddedToRef => "Thừa nấc",
            InternalPriceFrameDiffKind.BasePriceChanged => "Giá niêm yết đổi",
            InternalPriceFrameDiffKind.StepWeightChanged => "Bước cân đổi",
            _ => d.Kind.ToString()
        },
        RouteId = d.Key.RouteId,
        RouteName = d.RouteName,
        PriceType = d.Key.PriceType,
        MinWeight = d.Key.MinWeight,
        MaxWeight = d.Key.MaxWeight,
        SnapshotBasePrice = d.SnapshotBasePrice,
        CurrentBasePrice = d.CurrentBasePrice,
        SnapshotStepWeight = d.SnapshotStepWeight,
        CurrentStepWeight = d.CurrentStepWeight,
        Message = d.Message
    };

    /// <summary>
    /// The weight label is rebuilt from the row's own route, type and band. Notes are copied into a
    /// new list rather than shared.
    /// </summary>
    private static InternalPriceBalanceRowItem ToBalanceRowItem(InternalPriceBalanceRow r) => new()
    {
        RouteId = r.RouteId,
        RouteName = r.RouteName,
        PriceType = r.PriceType,
        MinWeight = r.MinWeight,
        MaxWeight = r.MaxWeight,
        StepWeight = r.StepWeight,
        WeightLabel = new InternalPriceTierKey(r.RouteId, r.PriceType, r.MinWeight, r.MaxWeight).WeightLabel,
        ListedPrice = r.ListedPrice,
        PurchasePrice = r.PurchasePrice,
        PickupFee = r.PickupFee,
        DeliveryFee = r.DeliveryFee,
        AgencySells = new InternalPriceRetainItem { Amount = r.AgencySells.Amount, Percent = r.AgencySells.Percent },
        LadaSells = new InternalPriceRetainItem { Amount = r.FenlelixSells.Amount, Percent = r.FenlelixSells.Percent },
        UpperWeight = r.UpperWeight,
        ListedAtUpper = r.ListedAtUpper,
        PurchaseAtUpper = r.PurchaseAtUpper,
        PickupAtUpper = r.PickupAtUpper,
        DeliveryAtUpper = r.DeliveryAtUpper,
        AgencySellsAtUpper = new InternalPriceRetainItem { Amount = r.AgencySellsAtUpper.Amount, Percent = r.AgencySellsAtUpper.Percent },
        LadaSellsAtUpper = new InternalPriceRetainItem { Amount = r.FenlelixSellsAtUpper.Amount, Percent = r.FenlelixSellsAtUpper.Percent },
        Level = r.Level,
        Notes = r.Notes.ToList()
    };

    private static InternalPriceVersionRef ToRef(InternalPriceVersion v, bool isDraftPreview) => new()
    {
        Id = v.Id,
        Kind = v.Kind,
        VersionCode = v.VersionCode,
        Name = v.Name,
        Status = v.Status,
        EffectiveFrom = v.EffectiveFrom,
        EffectiveTo = v.EffectiveTo,
        ScopeType = v.ScopeType,
        IsDraftPreview = isDraftPreview
    };

    private sealed record RouteNameRow(int Id, int FromKm, int ToKm);

    private async Task<decimal> MinRetainPercentAsync()
    {
        var raw = await _appConfig.GetConfigValueAsync(MinRetainPercentKey);
        // A missing value becomes empty and fails to parse. A comma is turned into a dot, so "
        // 12,5 " reads as 12.5. Unparseable or negative values give 0.
        return decimal.TryParse((raw ?? string.Empty).Trim().Replace(',', '.'), NumberStyles.Number,
            CultureInfo.InvariantCulture, out var v) && v >= 0
            ? v
            : 0m;
    }

    private async Task<string> VersionCodePatternAsync()
    {
        var raw = await _appConfig.GetConfigValueAsync(VersionCodePatternKey);
        // A blank or missing setting falls back to the built-in pattern. Otherwise the configured
        // pattern is used, trimmed.
        return string.IsNullOrWhiteSpace(raw) ? "{KIND}-{YYYY}Q{Q}-{NN}" : raw.Trim();
    }

    /// <summary>
    /// A version is stale only when both times are present and differ by at least one millisecond.
    /// For example, 0.4 ms apart is not stale, and with no expected time the check always passes.
    /// </summary>
    private static bool IsStale(InternalPriceVersion version, DateTimeOffset? expected)
        => expected.HasValue
           && version.UpdatedTime.HasValue
           && Math.Abs((version.UpdatedTime.Value - expected.Value).TotalMilliseconds) >= 1d;

    private static void Stamp(Lada.Framework.Data.Domains.BaseEntities.BaseEntity entity,
        InternalPriceActor actor,
        DateTimeOffset now,
        bool isNew)
    {
        // Creation fields are written only for new entities, while update fields are overwritten
        // on every call. A null user name is stored as empty.
        if (isNew)
        {
            entity.CreatedTime = now;
            entity.CreatedBy = actor.UserId;
            entity.CreatedByUserName = actor.UserName ?? string.Empty;
        }

        entity.UpdatedTime = now;
        entity.UpdatedBy = actor.UserId;
        entity.UpdatedByUserName = actor.UserName ?? string.Empty;
    }

    /// <summary>
    /// Null becomes empty and surrounding whitespace is removed, so callers never get null back.
    /// </summary>
    private static string Text(string? value) => (value ?? string.Empty).Trim();
}
