/*
 * Serves price-list versions from memory. The constructor indexes approved versions by Id, groups
 * their agency scopes into version infos per kind, and groups cells by version. Effective resolves
 * the info for a kind, agency and day, then hands its Id to Version, which builds the pick from
 * the stored version and its cells.
 */
using Lada.Framework.Data.Domains.Network;
using Lada.Framework.Infrastructures.Services.Network;

namespace Soldevel.BackEnd.Infrastructures.Services.Network;

/// <summary>
/// Источник цен для накопительной ведомости (IFranchiseLedgerPriceSource).
///
/// Утверждённые версии прайса с их областями и ячейками передаются один раз
/// в конструктор, дальше методы Effective и Version читают из памяти.
/// </summary>
public sealed class InternalPriceLedgerPriceSource : IFranchiseLedgerPriceSource
{
    private readonly Dictionary<int, InternalPriceVersion> _versions;
    private readonly Dictionary<InternalPriceTableKind, List<InternalPriceVersionInfo>> _infos;
    private readonly Dictionary<int, List<InternalPriceCell>> _cells;

    public InternalPriceLedgerPriceSource(
        IEnumerable<InternalPriceVersion> approvedVersions,
        IEnumerable<InternalPriceVersionScope> scopes,
        IEnumerable<InternalPriceCell> cells)
    {
        // ToDictionary throws if two approved versions share an Id.
        _versions = approvedVersions.ToDictionary(v => v.Id);

        var scopeByVersion = scopes.GroupBy(s => s.VersionId)
            .ToDictionary(g => g.Key, g => g.Select(s => s.AgencyId).ToList());

        // A version with no scope rows is passed a null agency list.
        _infos = _versions.Values
            .Select(v => InternalPriceVersionInfo.From(
                v, scopeByVersion.TryGetValue(v.Id, out var a) ? a : null))
            .GroupBy(i => i.Kind)
            .ToDictionary(g => g.Key, g => g.ToList());

        // Cells whose version is not approved are stored but never returned, because Version
        // checks _versions first.
        _cells = cells.GroupBy(c => c.VersionId)
            .ToDictionary(g => g.Key, g => g.ToList());
    }

    /// <summary>Действующая у точки версия прайса вида.</summary>
    public InternalPricePick? Effective(InternalPriceTableKind kind, int agencyId, DateTime date)
    {
        if (!_infos.TryGetValue(kind, out var infos)) return null;

        // An agency Id of zero or below becomes null. The time of day is dropped, so 15:30 and
        // midnight of the same date resolve alike.
        var info = InternalPriceResolver.Resolve(infos, kind, agencyId <= 0 ? null : agencyId, date.Date);
        return info is null ? null : Version(info.Id);
    }

    /// <summary>Цены версии по её Id.</summary>
    public InternalPricePick? Version(int versionId)
    {
        if (!_versions.TryGetValue(versionId, out var v)) return null;

        // A version without cells gets an empty list rather than null.
        return new InternalPricePick(
            v.Id,
            v.VersionCode,
            (IReadOnlyList<InternalPriceCell>)(_cells.TryGetValue(v.Id, out var cells) ? cells
                                               : new List<InternalPriceCell>()));
    }
}
