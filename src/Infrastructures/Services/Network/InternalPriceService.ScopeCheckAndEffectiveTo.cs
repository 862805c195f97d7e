/*
 * Validates where an internal price list applies and lets an approver set or clear the end date of
 * an approved price version. ScopeProblemsAsync cleans up the chosen agency ids and reports
 * unknown or non-franchise agencies as warning strings instead of failing. SetEffectiveToAsync
 * checks approval rights, version status and date rules. It then re-checks overlaps against all
 * versions of the same kind using the proposed end date, saves the change, and reports any gap as
 * a warning.
 */
using Lada.Framework.Data.Domains.Categories;
using Lada.Framework.Data.Domains.Network;
using Lada.Framework.Infrastructures.Services.Network;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Network;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Network;
using Microsoft.EntityFrameworkCore;

namespace Soldevel.BackEnd.Infrastructures.Services.Network;

/// <summary>Dịch vụ bảng giá nội bộ: kiểm tra phạm vi áp dụng và đặt/bỏ ngày ngừng của phiên bản đã duyệt.</summary>
public partial class InternalPriceService : IInternalPriceService
{
    /// <summary>
    /// Kiểm tra phạm vi áp dụng: trả về danh sách cảnh báo, rỗng nếu hợp lệ.
    /// </summary>
    public async Task<List<string>> ScopeProblemsAsync(
        InternalPriceScopeType scopeType, IEnumerable<int>? agencyIds)
    {
        var warnings = new List<string>();
        // Enum.IsDefined rejects integers cast to the enum that match no declared member; such a
        // scope returns one warning and skips the agency checks.
        if (!Enum.IsDefined(scopeType))
        {
            warnings.Add("Phạm vi không hợp lệ.");
            return warnings;
        }
        if (scopeType == InternalPriceScopeType.NationWide) return warnings;   // mọi BC nhượng quyền — hợp lệ
        // Null counts as empty, non-positive ids are dropped and duplicates merged, so [3, 3, 0,
        // -1] becomes [3].
        var ids = (agencyIds ?? Enumerable.Empty<int>()).Where(x => x > 0).Distinct().ToList();
        if (ids.Count == 0)
        { warnings.Add("Phạm vi \"chọn bưu cục\" cần ít nhất một bưu cục."); return warnings; }

        var rows = await _agencyRepo.Query()
            .Where(a => ids.Contains(a.Id))
            .Select(a => new { a.Id, a.Name, a.AgencyType })
            .ToListAsync();
        // Ids absent from the query result are listed by number, since no name exists to show.
        var missing = ids.Except(rows.Select(a => a.Id)).ToList();
        if (missing.Count > 0) warnings.Add($"Không tìm thấy bưu cục: {string.Join(", ", missing)}.");
        // Found agencies of any other type are listed by name, and both this and the missing-id
        // warning can appear together.
        var nonFranchise = rows.Where(a => a.AgencyType != AgencyType.Franchise).Select(a => a.Name).ToList();
        if (nonFranchise.Count > 0) warnings.Add($"Chỉ chọn được bưu cục nhượng quyền — không phải nhượng quyền: {string.Join(", ", nonFranchise)}.");
        return warnings;
    }

    /// <inheritdoc cref="IInternalPriceService.SetEffectiveToAsync" />
    public async Task<InternalPriceResult<InternalPriceVersionItem>> SetEffectiveToAsync(
        int id, InternalPriceEffectiveToModel? model, InternalPriceActor actor)
    {
        var access = await GetAccessAsync(actor.UserId);
        if (!access.Flags.CanApprove) return InternalPriceResult<InternalPriceVersionItem>.Forbidden("Cần quyền duyệt bảng giá nội bộ.");

        var version = await _versionRepo.Query().FirstOrDefaultAsync(v => v.Id == id);
        if (version == null) return InternalPriceResult<InternalPriceVersionItem>.NotFound("Không tìm thấy phiên bản bảng giá.");
        if (version.Status != InternalPriceVersionStatus.Approved)
            return InternalPriceResult<InternalPriceVersionItem>.Fail(
                "Chỉ đặt ngày ngừng cho bản đã duyệt (bản nháp sửa thẳng trên màn soạn).");
        // Bản đã ngừng (ngày ngừng không sau hôm nay) → không cho đổi hay xoá ngày ngừng; cần áp lại thì tạo bản mới.
        if (version.EffectiveTo.HasValue && version.EffectiveTo.Value.Date <= Today)
            return InternalPriceResult<InternalPriceVersionItem>.Fail(
                "Bản đã ngừng áp dụng — không đổi ngày ngừng được nữa; cần áp lại thì tạo bản mới.");
        // Only the date part is kept, so any time of day is discarded before the comparisons and
        // the save.
        var newEnd = model?.EffectiveTo?.Date;   // null = bỏ ngày ngừng
        if (newEnd.HasValue)
        {
            // An end equal to the start is also rejected, so a version starting on the 10th needs
            // an end of the 11th or later.
            if (newEnd.Value <= version.EffectiveFrom)
                return InternalPriceResult<InternalPriceVersionItem>.Fail("Ngày ngừng áp dụng phải sau ngày bắt đầu.");
            // Today itself is rejected, so the earliest allowed end is tomorrow.
            if (newEnd.Value <= Today)
                return InternalPriceResult<InternalPriceVersionItem>.Fail(
                    "Ngày ngừng áp dụng sớm nhất là ngày mai — muốn dừng ngay thì huỷ bản.");
        }

        // The list includes the version being changed; the next lines swap in a copy with the
        // proposed end date, so the overlap check sees the change before it is stored.
        var all = await _versionRepo.Query().Where(v => v.Kind == version.Kind).ToListAsync();
        var infos = await LoadInfosAsync(all);
        var target = infos[version.Id] with { EffectiveTo = newEnd };
        var overlaps = InternalPriceResolver.FindOverlaps(target, infos.Values);
        // The first overlap message becomes the main error, and every message is returned as
        // detail.
        if (overlaps.Count > 0)
        { var lines = overlaps.Select(o => o.Message).ToList(); return InternalPriceResult<InternalPriceVersionItem>.Fail(lines[0], lines); }

        var now = _clock();
        version.EffectiveTo = newEnd;
        // The actor and the current clock time are recorded on the version before it is written.
        Stamp(version, actor, now, false);
        await _versionRepo.UpdateAsync(version);

        var warnings = new List<string>();
        // The gap check uses the same in-memory snapshot, and a gap only adds a warning to a
        // change that is already saved.
        var gap = InternalPriceResolver.GapWarning(target, infos.Values);
        if (gap != null) warnings.Add(gap);
        var item = await ItemAsync(version);
        return InternalPriceResult<InternalPriceVersionItem>.Ok(
            item, newEnd.HasValue
                ? $"{version.VersionCode} ngừng áp dụng từ {newEnd:dd/MM/yyyy}."
                : $"Đã bỏ ngày ngừng của {version.VersionCode}.", warnings);
    }
}
