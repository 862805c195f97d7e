using Soldevel.BackEnd.Infrastructures.DTO.Items.Network;
using Lada.Framework.Data;
using Lada.Framework.Data.Domains.Network;
using Lada.Framework.Infrastructures.Services.Network;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Soldevel.BackEnd.Infrastructures.Services.Network
{
    /// <inheritdoc />
    public partial class InternalPriceService : IInternalPriceService
    {
        /// <summary>
        /// Assembles the effective agency-scoped price view for a resolved version snapshot.
        /// </summary>
        /// <param name="versions">Loaded versions to pick the resolved version from.</param>
        /// <param name="allCells">Loaded cells of all candidate versions.</param>
        /// <param name="routeInfo">Distance bounds (from/to km) by route id.</param>
        /// <param name="info">Resolved version snapshot, or <see langword="null"/> when no version applies.</param>
        /// <param name="appliesFrom">Date for which the snapshot applies.</param>
        /// <returns>The shaped agency view, or <see langword="null"/> when no version applies.</returns>
        private static InternalPriceAgencyVersionItem? Shape(List<InternalPriceVersion> versions, List<InternalPriceCell> allCells, IReadOnlyDictionary<int, (int FromKm, int ToKm)> routeInfo, InternalPriceVersionInfo? info, DateTime appliesFrom)
        {
            // A date with no applicable version yields no view at all, so callers must handle null
            // rather than an empty table.
            if (info == null) return null;
            // Single throws unless exactly one loaded version has the resolved id, so the resolved
            // snapshot must come from the same version list passed in.
            var version = versions.Single(x => x.Id == info.Id);
            // The cell list holds cells of every candidate version; only those of the resolved
            // version feed both the matrix and the flat cell list, keeping the two consistent.
            var cells = allCells.Where(c => c.VersionId == info.Id).ToList();
            var (rows, columns) = InternalPriceService.BuildMatrix(cells, routeInfo);

            // The flat cells are ordered by their stored sort order, while rows and columns keep
            // the order the matrix builder gives them.
            return new InternalPriceAgencyVersionItem
            {
                Id = version.Id,
                VersionCode = version.VersionCode,
                Name = version.Name,
                EffectiveFrom = version.EffectiveFrom,
                EffectiveTo = version.EffectiveTo,
                AppliesFrom = appliesFrom,
                IsAgencySpecific = version.ScopeType == InternalPriceScopeType.SelectedAgencies,
                Cells = cells.OrderBy(c => c.SortOrder).Select(c => new InternalPriceAgencyCellItem
                {
                    RouteId = c.RouteId,
                    RouteName = c.RouteName,
                    PriceType = c.PriceType,
                    MinWeight = c.MinWeight,
                    MaxWeight = c.MaxWeight,
                    WeightLabel = InternalPriceTierKey.Of(c).WeightLabel,
                    Value = c.Value
                }).ToList(),
                Rows = rows,
                Columns = columns
            };
        }

        /// <summary>
        /// Maps a stored version to its list item, with display status, scope, source version and cell statistics.
        /// </summary>
        /// <param name="v">Stored version.</param>
        /// <param name="infos">Resolved version snapshots by version id.</param>
        /// <param name="today">Date used to compute the display status.</param>
        /// <param name="stats">Cell and overridden-cell counts by version id.</param>
        /// <param name="agencyNames">Agency names by agency id.</param>
        /// <param name="sourceCodes">Version codes of source versions by version id.</param>
        /// <returns>The list item for the version.</returns>
        private static InternalPriceVersionItem ToVersionItem(
            InternalPriceVersion v,
            Dictionary<int, InternalPriceVersionInfo> infos,
            DateTime today,
            Dictionary<int, (int Cells, int Overridden)> stats,
            Dictionary<int, string> agencyNames,
            Dictionary<int, string> sourceCodes)
        {
            // A version missing from the resolved snapshots still gets a list item: its snapshot
            // is built from the stored row alone, so status and scope can still be computed.
            var info = infos.TryGetValue(v.Id, out var known) ? known : InternalPriceVersionInfo.From(v, null);
            var displayStatus = InternalPriceResolver.DisplayStatus(info, infos.Values, today);
            // A version with no cells reports zero cells and zero overridden cells rather than
            // failing the lookup.
            var (cellCount, overriddenCount) = stats.TryGetValue(v.Id, out var stat) ? stat : (0, 0);

            return new InternalPriceVersionItem
            {
                Id = v.Id,
                Kind = v.Kind,
                KindCode = InternalPriceRules.KindCode(v.Kind),
                KindName = InternalPriceRules.KindName(v.Kind),
                VersionCode = v.VersionCode,
                Name = v.Name,
                Note = v.Note,
                Status = v.Status,
                DisplayStatus = displayStatus,
                DisplayStatusName = InternalPriceRules.DisplayStatusName(displayStatus),
                EffectiveFrom = v.EffectiveFrom,
                EffectiveTo = v.EffectiveTo,
                EffectiveEnd = v.Status == InternalPriceVersionStatus.Approved
                    ? InternalPriceResolver.EffectiveEnd(info, infos.Values, null)
                    : v.EffectiveTo,
                ScopeType = v.ScopeType,
                ScopeAgencyIds = info.AgencyIds.ToList(),
                ScopeLabel = InternalPriceService.ScopeLabel(info, agencyNames),
                GenerationMode = v.GenerationMode,
                DefaultCoefficient = v.DefaultCoefficient,
                RoundingStep = v.RoundingStep,
                BaseSnapshotAt = v.BaseSnapshotAt,
                SourceVersionId = v.SourceVersionId,
                SourceVersionCode = v.SourceVersionId.HasValue && sourceCodes.TryGetValue(v.SourceVersionId.Value, out var sourceCode)
                    ? sourceCode
                    : null,
                CellCount = cellCount,
                OverriddenCount = overriddenCount,
                CreatedBy = v.CreatedBy,
                CreatedByUserName = v.CreatedByUserName,
                CreatedTime = v.CreatedTime,
                UpdatedBy = v.UpdatedBy,
                UpdatedByUserName = v.UpdatedByUserName,
                UpdatedTime = v.UpdatedTime,
                ApprovedByUserName = v.ApprovedByUserName,
                ApprovedAt = v.ApprovedAt,
                CancelledByUserName = v.CancelledByUserName,
                CancelledAt = v.CancelledAt,
                CancelReason = v.CancelReason
            };
        }
    }
}
