using Lada.Framework.Data.Domains.Network;
using Lada.Framework.Infrastructures.Services.Network;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Network;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Network;
using Soldevel.BackEnd.Infrastructures.Services.Identity;
using Lada.Framework.Data.Repositories;
using Lada.Framework.Infrastructures.Helpers;
using Microsoft.EntityFrameworkCore;

namespace Soldevel.BackEnd.Infrastructures.Services.Network;

/// <summary>
/// Reads and saves the package tiers as one set. The read carries a fingerprint of the rows; a save must
/// echo that fingerprint back, otherwise a second admin's edit would land on the first one's without
/// anyone noticing.
/// </summary>
public class FranchisePackageTierService : IFranchisePackageTierService
{
    /// <summary>
    /// The reply for a save against rows that changed since they were read: a stale or missing stamp, or
    /// a concurrency conflict while saving.
    /// </summary>
    public const string ChangedMessage = "Tham số gói vừa được người khác sửa — tải lại rồi sửa lại.";

    private readonly IRepository<FranchisePackageTier> _repository;
    private readonly IUserRoleResolver _roleResolver;

    public FranchisePackageTierService(IRepository<FranchisePackageTier> repository,
        IUserRoleResolver roleResolver)
    {
        _repository = repository;
        _roleResolver = roleResolver;
    }

    public async Task<FranchisePackageTierListItem?> GetAsync(FranchisePriceActor actor)
    {
        var roles = await _roleResolver.GetRolesAsync(actor.UserId);
        if (!FranchisePriceNavPermissions.ResolveTier(roles).CanView)
        {
            return null;
        }

        // Read without tracking because nothing here is saved, and the stamp only needs the
        // UpdatedTime values as stored.
        List<FranchisePackageTier> tiers = await _repository.Query().AsNoTracking().ToListAsync();
        var ordered = FranchisePackageTierRules.Ordered(tiers);

        return new FranchisePackageTierListItem
        {
            Tiers = ToItems(ordered),
            Stamp = Stamp(ordered),
            MaxWardsPerCode = 60,
        };
    }

    public async Task<FranchisePackageTierResult> UpdateAsync(FranchisePackageTierUpdateModel model, FranchisePriceActor actor)
    {
        var roles = await _roleResolver.GetRolesAsync(actor.UserId);
        if (!FranchisePriceNavPermissions.ResolveTier(roles).CanManage)
        {
            return FranchisePackageTierResult.Forbidden();
        }

        // Tracked on purpose: Apply edits these instances in place and the same objects are handed
        // to UpdateAsync.
        List<FranchisePackageTier> tiers = await _repository.Query().ToListAsync();
        var ordered = FranchisePackageTierRules.Ordered(tiers);

        // With no stored tiers there is nothing to match a save against, and the stamp of an empty
        // set is the empty string, so this check has to run before the stamp comparison.
        if (ordered.Count == 0)
        {
            return FranchisePackageTierResult.Invalid("Chưa có bậc gói nào — chạy migration seed bốn bậc trước.");
        }

        // A null body, a missing stamp and a stamp from an older read all get the same reply. Any
        // save that lands after the read bumps an UpdatedTime, so the recomputed stamp no longer
        // matches.
        if (model == null || model.Stamp != Stamp(ordered))
        {
            return FranchisePackageTierResult.Invalid(ChangedMessage);
        }

        // All stored tiers or it's rejected: a save names every tier being edited, so a body that comes up
        // short, repeats a tier or drags in a stranger is a mangled request, not an edit — and it's caught
        // before the set-wide validation below ever runs.
        var sent = model.Tiers ?? new();
        var sentIds = sent.Select(t => t.Id).ToList();

        // Count alone would accept ids 1,1,2,3 against 1,2,3,4. The distinct check and the
        // containment check together pin the posted ids to exactly the stored set.
        if (sentIds.Count != ordered.Count
            || sentIds.Distinct().Count() != sentIds.Count
            || !ordered.All(r => sentIds.Contains(r.Id)))
        {
            return FranchisePackageTierResult.Invalid("Phải gửi đủ bốn bậc đang có — tải lại rồi sửa lại.");
        }

        // Rules see trimmed values, and Apply compares them too, so "Gold " against a stored
        // "Gold" is no change.
        var received = sent.Select(Normalize).ToList();

        var validationError = FranchisePackageTierRules.ValidateSet(received);
        if (validationError != null)
        {
            return FranchisePackageTierResult.Invalid(validationError);
        }

        var now = DateTimeHelper.CurrentTime();
        var changed = new List<FranchisePackageTier>();

        foreach (var row in ordered)
        {
            // First can't throw here: the id check above proved every stored id appears exactly
            // once in the post.
            var next = received.First(d => d.Id == row.Id);

            // Untouched rows keep their UpdatedTime, so their part of the stamp stays the same and
            // they aren't written.
            if (!Apply(row, next))
            {
                continue;
            }

            // All rows changed in one save share one timestamp. That new UpdatedTime is what
            // invalidates every stamp handed out before this save.
            row.UpdatedTime = now;
            row.UpdatedBy = actor.UserId;
            row.UpdatedByUserName = actor.UserName;
            changed.Add(row);
        }

        if (changed.Count > 0)
        {
            try
            {
                // Only changed rows are sent. A save with no differences never touches the
                // database and keeps the current stamp valid.
                await _repository.UpdateAsync(changed);
            }
            catch (Exception ex) when (ex is DbUpdateConcurrencyException
                || ex.InnerException is DbUpdateConcurrencyException)
            {
                // A concurrent save against the same rows gets the same reply a stale stamp gets.
                return FranchisePackageTierResult.Invalid(ChangedMessage);
            }
        }

        // Success with no changes is still Ok, so posting an unedited form back isn't an error.
        return FranchisePackageTierResult.Ok(changed.Count == 0
            ? "Không có gì thay đổi."
            : "Đã lưu tham số gói vùng phủ.");
    }

    /// <summary>Maps the ordered tiers to catalogue items; the last tier is marked as such.</summary>
    public static List<FranchisePackageTierItem> ToItems(IReadOnlyList<FranchisePackageTier> ordered)
        => ordered.Select((t, i) => new FranchisePackageTierItem
                {
                    Id = t.Id,
                    Name = t.Name,
                    Label = t.Label,
                    MinWards = t.MinWards,
                    MaxWards = t.MaxWards,
                    IsLast = i == ordered.Count - 1,
                    WardRangeText = FranchisePackageTierRules.WardRangeText(t, i == ordered.Count - 1),
                    SuitableFor = t.SuitableFor,
                    FeeDiscountPercent = t.FeeDiscountPercent,
                    FeeDiscountText = FranchisePackageTierRules.FeeDiscountText(t.FeeDiscountPercent),
                    DepositPercent = t.DepositPercent,
                    DepositText = FranchisePackageTierRules.DepositText(t.DepositPercent),
                    ContractTerm = t.ContractTerm,
                    OfficeCount = t.OfficeCount,
                    Legal = t.Legal,
                    Premises = t.Premises,
                    Vehicles = t.Vehicles,
                    Team = t.Team,
                    ExtraSupport = t.ExtraSupport,
                    UpdatedTime = t.UpdatedTime,
                    UpdatedByUserName = t.UpdatedByUserName,
                })
            .ToList();

    /// <summary>
    /// A fingerprint of the rows as read: "id:ticks" for each tier, ordered by id and joined with "|".
    /// </summary>
    public static string Stamp(IEnumerable<FranchisePackageTier> tiers)
        => string.Join("|", tiers.OrderBy(t => t.Id)
            .Select(t => $"{t.Id.ToString(System.Globalization.CultureInfo.InvariantCulture)}:{(t.UpdatedTime?.UtcTicks ?? 0).ToString(System.Globalization.CultureInfo.InvariantCulture)}"));

    /// <summary>
    /// Shapes one posted tier the way the rules expect: name, label and contract-term trimmed, optional
    /// texts trimmed or blanked to null, extra-support lines newline-joined. Id is kept so the posted tier
    /// can be matched to its stored row.
    /// </summary>
    private static FranchisePackageTier Normalize(FranchisePackageTierModel m) => new()
    {
        Id = m.Id,
        Name = (m.Name ?? string.Empty).Trim(),
        Label = (m.Label ?? string.Empty).Trim(),
        MinWards = m.MinWards,
        MaxWards = m.MaxWards,
        SuitableFor = Blank(m.SuitableFor),
        FeeDiscountPercent = m.FeeDiscountPercent,
        DepositPercent = m.DepositPercent,
        ContractTerm = (m.ContractTerm ?? string.Empty).Trim(),
        OfficeCount = m.OfficeCount,
        Legal = Blank(m.Legal),
        Premises = Blank(m.Premises),
        Vehicles = Blank(m.Vehicles),
        Team = Blank(m.Team),
        ExtraSupport = Blank(string.Join("\n", FranchisePackageTierRules.Lines(m.ExtraSupport))),
    };

    /// <summary>
    /// Returns whether anything differed. It copies only on a difference, so an unchanged row isn't
    /// dirtied in the change tracker.
    /// </summary>
    private static bool Apply(FranchisePackageTier row, FranchisePackageTier next)
    {
        var changed = row.Name != next.Name
            || row.Label != next.Label
            || row.MinWards != next.MinWards
            || row.MaxWards != next.MaxWards
            || row.SuitableFor != next.SuitableFor
            || row.FeeDiscountPercent != next.FeeDiscountPercent
            || row.DepositPercent != next.DepositPercent
            || row.ContractTerm != next.ContractTerm
            || row.OfficeCount != next.OfficeCount
            || row.Legal != next.Legal
            || row.Premises != next.Premises
            || row.Vehicles != next.Vehicles
            || row.Team != next.Team
            || row.ExtraSupport != next.ExtraSupport;

        if (!changed)
        {
            return false;
        }

        row.Name = next.Name;
        row.Label = next.Label;
        row.MinWards = next.MinWards;
        row.MaxWards = next.MaxWards;
        row.SuitableFor = next.SuitableFor;
        row.FeeDiscountPercent = next.FeeDiscountPercent;
        row.DepositPercent = next.DepositPercent;
        row.ContractTerm = next.ContractTerm;
        row.OfficeCount = next.OfficeCount;
        row.Legal = next.Legal;
        row.Premises = next.Premises;
        row.Vehicles = next.Vehicles;
        row.Team = next.Team;
        row.ExtraSupport = next.ExtraSupport;
        return true;
    }

    /// <summary>
    /// Whitespace-only optional text is stored as null, so blank and missing compare equal in
    /// Apply.
    /// </summary>
    private static string? Blank(string? value)
        => string.IsNullOrWhiteSpace(value) ? null : value.Trim();
}
