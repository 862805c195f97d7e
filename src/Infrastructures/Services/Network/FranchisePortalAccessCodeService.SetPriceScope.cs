/*
 * Replaces the ward-level price rows attached to a franchise portal access code and logs a Scoped
 * history entry. The requested wards are normalized and checked against the ward catalogue and the
 * priced provinces, then turned into one price row per ward. If the stored ward set already
 * matches, nothing is written; otherwise the old rows are deleted and the new ones inserted
 * through SaveWithHistoryAsync.
 */
using Lada.Framework.Data;
using Lada.Framework.Data.Domains.Network;
using Lada.Framework.Data.Enums;
using Lada.Framework.Infrastructures.Helpers;
using Lada.Framework.Infrastructures.Services.Network;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Network;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Network;
using Microsoft.EntityFrameworkCore;

namespace Soldevel.BackEnd.Infrastructures.Services.Network
{
    public partial class FranchisePortalAccessCodeService : IFranchisePortalAccessCodeService
    {
        public async Task<FranchisePortalResult> SetPriceScopeAsync(int id, FranchisePortalPriceScopeModel model, FranchisePortalActor actor)
        {
            var accessCode = await FindScopedAsync(id, actor);

            if (accessCode == null) return FranchisePortalResult.NotFound(NotFoundMessage);

            // Mã đã thu hồi thì không sửa phạm vi giá
            if (accessCode.Status == FranchisePortalAccessCodeStatus.Revoked)
                return FranchisePortalResult.Invalid(RevokedMessage);

            // Normalize returns a non-null message when the input is rejected; an empty WardIds in
            // the result means the scope is being cleared.
            var (scope, invalid) = FranchisePortalPriceScopeRules.Normalize(model?.WardIds, model?.PackageId);
            if (invalid != null) return FranchisePortalResult.Invalid(invalid);

            var now = DateTimeHelper.CurrentTime();
            var rows = new List<FranchisePortalAccessPriceItem>();
            string detail;
            if (scope.WardIds.Count > 0)
            {
                var wards = await _locationRepository.Query()
                    .TwoLevelWards()
                    .AsNoTracking()
                    .Where(w => scope.WardIds.Contains(w.Id))
                    .Select(w => new { w.Id, w.ParentId, w.Prefix, w.Name })
                    .ToListAsync();
                // The query yields at most one row per matching id, so a shorter list means some
                // requested ward is not a two-level ward in the catalogue.
                if (wards.Count != scope.WardIds.Count)
                    return FranchisePortalResult.Invalid("Có phường/xã không còn trong danh mục — tải lại danh sách rồi chọn lại.");

                var provinceIds = wards.Select(w => w.ParentId).Distinct().ToList();
                // Only provinces that PricedProvinces keeps count here. For example, wards spread
                // over two provinces of which one is priced give 1 name against 2 ids, and the
                // request is rejected.
                var provinceNames = await _locationRepository.Query()
                    .PricedProvinces(_priceVersionRepository.Query(), _priceLineRepository.Query())
                    .AsNoTracking()
                    .Where(p => provinceIds.Contains(p.Id))
                    .Select(p => new { p.Id, p.Name })
                    .ToDictionaryAsync(p => p.Id, p => p.Name ?? string.Empty);
                if (provinceNames.Count != provinceIds.Count)
                    return FranchisePortalResult.Invalid("Có phường/xã thuộc tỉnh/thành phố chưa có giá ở bảng giá hiện hành.");

                var byId = wards.ToDictionary(w => w.Id);
                rows.AddRange(scope.WardIds.Select(wid =>
                {
                    // Neither lookup can miss: the two count checks above guarantee every ward id
                    // and every parent province is present. Rows follow the order of
                    // scope.WardIds, and Name holds the province name.
                    var l = byId[wid];
                    return new FranchisePortalAccessPriceItem
                    {
                        ProvinceId = l.ParentId,
                        WardId = l.Id,
                        Name = provinceNames[l.ParentId] ?? string.Empty,
                    };
                }));

                // Gói theo số phường/xã ĐÃ LỌC — lọc bỏ phường thì gói cũng tụt theo
                var franchiseTier = FranchisePackageTierRules.TierFor(await ReadTiersAsync(), rows.Count);
                // Only an exact tier match adds the tier name, and Tier is non-null in that case.
                // Any other fit adds nothing.
                var fitNote = franchiseTier.Fit switch
                {
                    FranchisePackageTierFit.Under => " — chưa đủ gói",
                    FranchisePackageTierFit.Match => $" — gói {franchiseTier.Tier!.Name}",
                    _ => string.Empty,
                };
                var provinceSummary = string.Join(", ", rows.Select(r => r.ProvinceId).Distinct().Select(id => provinceNames[id]));

                // With 3 wards in provinces A and B and a matching tier X, this reads "Gắn 3
                // phường/xã (A, B) — gói X: …".
                detail = $"Gắn {rows.Count} phường/xã ({provinceSummary}){fitNote}: {string.Join(", ", rows.Select(r => r.Name))}";
            }
            else
            {
                // Rows stays empty, so the save below only deletes.
                detail = "Gỡ phạm vi giá";
            }

            // Phạm vi đang lưu — trùng với phạm vi mới thì không ghi lại
            var before = await _priceItemRepository.Query()
                .AsNoTracking()
                .Where(x => x.AccessCodeId == accessCode.Id)
                .Select(x => new { x.WardId })
                .ToListAsync();
            // Stored rows without a WardId are left out of this set.
            var current = new FranchisePortalPriceScope(before.Where(x => x.WardId.HasValue).Select(x => x.WardId!.Value).ToList());

            // A write is skipped only if the sets match and no stored row lacks a WardId. Such
            // rows force a rewrite that removes them.
            if (FranchisePortalPriceScopeRules.Same(current, scope) && before.All(x => x.WardId.HasValue))
                return FranchisePortalResult.Ok(accessCode.Id);

            // The delete runs first so that old rows never remain beside the new scope. The result
            // of SaveWithHistoryAsync decides between success and ChangedMessage.
            var saved = await SaveWithHistoryAsync(async () =>
            {
                // Gỡ toàn bộ dòng cũ, rồi gắn lại theo phạm vi mới (nếu có)
                await _priceItemRepository.Collection
                    .DeleteWhereAsync(x => x.AccessCodeId == accessCode.Id);
                foreach (var item in rows)
                {
                    // Rows are built without an owner, so the code id is set just before each one
                    // is saved.
                    item.AccessCodeId = accessCode.Id;
                    await _priceItemRepository.SaveAsync(item);
                }

                return true;
            }, () => new FranchisePortalAccessHistory
            {
                AccessCodeId = accessCode.Id,
                ActorId = actor.ActorId,
                ActorDisplayName = actor.DisplayName,
                VariantCode = actor.VariantCode,
                Action = FranchisePortalAccessHistoryAction.Scoped,
                Detail = detail,
                TransactionDate = now,
            });

            return saved
                ? FranchisePortalResult.Ok(accessCode.Id)
                : FranchisePortalResult.Invalid(ChangedMessage);
        }
    }
}
