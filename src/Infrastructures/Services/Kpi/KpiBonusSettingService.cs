/*
 * Manages per-employee, per-period bonus setting rows, each linking one employee and one month to
 * a bonus policy, a base amount and a score source that is either the employee or an agency. Every
 * write path (single create or update, delete, bulk assign) runs through BuildAsync for validation
 * and scope checks and writes an audit entry with before and after snapshots. Reads use the
 * visibility resolver to hide rows outside the caller's scope. Search and GetById then fill in
 * display names with one batched lookup. BulkAssign builds candidate rows by copying an earlier
 * period, then overrides them with explicitly sent items before it inserts or overwrites.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Lada.Framework.Data.Domains.Categories;
using Lada.Framework.Data.Domains.Identity;
using Lada.Framework.Data.Domains.Kpi;
using Lada.Framework.Data.Enums;
using Lada.Framework.Data.Repositories;
using Lada.Framework.DTO;
using Lada.Framework.DTO.SmartTable;
using Lada.Framework.Infrastructures;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Kpi;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Kpi;
using Microsoft.EntityFrameworkCore;

namespace Soldevel.BackEnd.Infrastructures.Services.Kpi
{
    /// <summary>
    /// Cấu hình nhân viên → mẫu thưởng theo kỳ: mỗi dòng (UserId, Kỳ) chỉ định
    /// mẫu thưởng và nguồn điểm là chính nhân viên hoặc bưu cục/khu vực.
    /// Mọi thay đổi đều được ghi audit.
    /// </summary>
    public class KpiBonusSettingService : IKpiBonusSettingService
    {
        private readonly IRepository<KpiBonusSetting> _settingRepository;
        private readonly IRepository<KpiBonusPolicy> _policyRepository;
        private readonly IRepository<Agency> _agencyRepository;
        private readonly IUserRepository<User> _userRepository;
        /// <summary>
        /// Decides scope for every read and write: either the caller sees everything, or only the
        /// user and agency ids the resolver returns for them.
        /// </summary>
        private readonly IKpiVisibilityResolver _visibility;
        /// <summary>
        /// Receives an action code, the entity name, the key as a string, old and new snapshots,
        /// the caller, and an optional note.
        /// </summary>
        private readonly IKpiAuditService _audit;

        public KpiBonusSettingService(
            IRepository<KpiBonusSetting> settingRepository,
            IRepository<KpiBonusPolicy> policyRepository,
            IRepository<Agency> agencyRepository,
            IUserRepository<User> userRepository,
            IKpiVisibilityResolver visibility,
            IKpiAuditService audit)
        {
            _settingRepository = settingRepository;
            _policyRepository = policyRepository;
            _agencyRepository = agencyRepository;
            _userRepository = userRepository;
            _visibility = visibility;
            _audit = audit;
        }

        /// <summary>
        /// Filters are optional and are combined with AND. A predicate property is applied only
        /// when it is non-null, and each one is read into a typed local so the LINQ expression
        /// compares a plain int.
        /// </summary>
        public async Task<SmartTableResult<KpiBonusSettingItem>> Search(SmartTableParam param, CurrentUser currentUser)
        {
            // The BonusPolicy include is needed so ToItem can fill BonusPolicyName; without it the
            // name comes back empty.
            var query = _settingRepository.Query()
                .Include(s => s.BonusPolicy)
                .AsQueryable();

            if (param.Search?.PredicateObject != null)
            {
                dynamic predicate = param.Search.PredicateObject;

                if (predicate.UserId != null)
                {
                    int userId = predicate.UserId;
                    query = query.Where(x => x.UserId == userId);
                }

                if (predicate.PeriodYear != null)
                {
                    int periodYear = predicate.PeriodYear;
                    query = query.Where(x => x.PeriodYear == periodYear);
                }

                if (predicate.PeriodMonth != null)
                {
                    int periodMonth = predicate.PeriodMonth;
                    query = query.Where(x => x.PeriodMonth == periodMonth);
                }

                if (predicate.BonusPolicyId != null)
                {
                    int policyId = predicate.BonusPolicyId;
                    query = query.Where(x => x.BonusPolicyId == policyId);
                }
            }

            // Lọc theo phạm vi xem được — người không xem được tất cả chỉ thấy
            // các dòng thuộc các nhân viên nằm trong phạm vi của mình.
            var canViewAll = await _visibility.CanViewAllAsync(currentUser.UserId);
            // The scope filter is applied after the user filters, so a UserId filter outside scope
            // yields an empty page rather than an error.
            if (!canViewAll)
            {
                var visibleUserIds = await _visibility.GetVisibleUserIdsAsync(currentUser.UserId);
                query = query.Where(x => visibleUserIds.Contains(x.UserId));
            }

            // Paging and projection happen in ToSmartTableResultAsync. Display names are filled
            // only for the returned page, which costs two lookups per page instead of two per row.
            var result = await query.ToSmartTableResultAsync(param, ToItem);
            await FillDisplayNamesAsync(result.Items.ToList());

            return result;
        }

        /// <summary>
        /// Returns null both when the id does not exist and when the row belongs to an employee
        /// outside the caller's scope, so callers cannot tell the two cases apart.
        /// </summary>
        public async Task<KpiBonusSettingItem> GetById(int id, CurrentUser currentUser)
        {
            var entity = await _settingRepository.Query()
                .Include(s => s.BonusPolicy)
                .FirstOrDefaultAsync(s => s.Id == id);

            if (entity == null) return null;

            var canTouch = await CanTouchUserAsync(entity.UserId, currentUser.UserId);
            if (!canTouch) return null; // không lộ sự tồn tại dòng nhân viên ngoài phạm vi

            var item = ToItem(entity);
            await FillDisplayNamesAsync(new System.Collections.Generic.List<KpiBonusSettingItem> { item });

            return item;
        }

        /// <summary>
        /// Works as an upsert. With Id &gt; 0 it updates that row. With Id 0 it looks the row up by
        /// (UserId, year, month) and updates it if found, otherwise inserts. For example, Id 0 with
        /// user 15 and period 2024/3 updates the existing 15/2024/3 row instead of adding a
        /// duplicate.
        /// </summary>
        public async Task<BaseResult> CreateOrUpdate(KpiBonusSettingModel model, CurrentUser currentUser)
        {
            // Validation and scope checks on the new values run first, so an update cannot move a
            // row to an employee, agency or inactive policy that the caller may not use.
            var (entity, error) = await BuildAsync(model, currentUser);
            if (error != null) return Failed(error);

            var now = DateTimeOffset.Now;

            // Khoá logic (UserId, Năm, Tháng).
            KpiBonusSetting existing = model.Id > 0
                ? await _settingRepository.Query().FirstOrDefaultAsync(s => s.Id == model.Id)
                : await _settingRepository.Query().FirstOrDefaultAsync(s =>
                    s.UserId == model.UserId &&
                    s.PeriodYear == model.PeriodYear &&
                    s.PeriodMonth == model.PeriodMonth);

            // A missing id and an out-of-scope existing row both return the same message, so
            // callers cannot learn that a hidden row exists.
            if (model.Id > 0 && existing == null)
                return Failed("Không tìm thấy dòng cấu hình thưởng");
            if (existing != null && !(await CanTouchUserAsync(existing.UserId, currentUser.UserId)))
                return Failed("Không tìm thấy dòng cấu hình thưởng"); // bản ghi ngoài phạm vi xử lý

            // Uniqueness is checked only when updating by id, because the key may change there. On
            // the Id 0 path the lookup already matched on that key.
            if (existing != null && model.Id > 0)
            {
                var sameKey = await _settingRepository.Query().AnyAsync(s =>
                    s.Id != existing.Id &&
                    s.UserId == entity.UserId &&
                    s.PeriodYear == entity.PeriodYear &&
                    s.PeriodMonth == entity.PeriodMonth);

                if (sameKey)
                    return Failed("Nhân viên này đã có dòng cấu hình thưởng cho kỳ đó");
            }

            if (existing == null)
            {
                // Created and Updated audit fields are both set at creation, so UpdatedTime is
                // never empty.
                entity.CreatedTime = now;
                entity.CreatedBy = currentUser.UserId;
                entity.CreatedByUserName = currentUser.UserName;
                entity.UpdatedTime = now;
                entity.UpdatedBy = currentUser.UserId;
                entity.UpdatedByUserName = currentUser.UserName;

                await _settingRepository.InsertAsync(entity);

                // The audit entry is written after InsertAsync and uses entity.Id as its key.
                await _audit.WriteAsync(
                    "BonusSetting.Create", "KpiBonusSetting", entity.Id.ToString(),
                    null, Snapshot(entity), currentUser);

                return new BaseResult { Result = Result.Success, Message = "Đã tạo dòng cấu hình thưởng" };
            }

            // The snapshot is taken before the fields are overwritten; taken later, the audit
            // entry would show identical old and new values.
            var oldValue = Snapshot(existing);

            existing.UserId = entity.UserId;
            existing.PeriodYear = entity.PeriodYear;
            existing.PeriodMonth = entity.PeriodMonth;
            existing.ScoreSubjectKind = entity.ScoreSubjectKind;
            existing.ScoreSubjectId = entity.ScoreSubjectId;
            existing.BonusPolicyId = entity.BonusPolicyId;
            existing.BaseBonusAmount = entity.BaseBonusAmount;
            existing.Note = entity.Note;
            existing.UpdatedTime = now;
            existing.UpdatedBy = currentUser.UserId;
            existing.UpdatedByUserName = currentUser.UserName;

            await _settingRepository.UpdateAsync(existing);

            await _audit.WriteAsync(
                "BonusSetting.Update", "KpiBonusSetting", existing.Id.ToString(),
                oldValue, Snapshot(existing), currentUser);

            return new BaseResult { Result = Result.Success, Message = "Đã cập nhật dòng cấu hình thưởng" };
        }

        /// <summary>
        /// Out-of-scope rows give the same not-found result as missing rows.
        /// </summary>
        public async Task<BaseResult> Delete(int id, CurrentUser currentUser)
        {
            var entity = await _settingRepository.Query().FirstOrDefaultAsync(s => s.Id == id);
            if (entity == null || !(await CanTouchUserAsync(entity.UserId, currentUser.UserId)))
                return Failed("Không tìm thấy dòng cấu hình thưởng");

            var oldValue = Snapshot(entity);

            await _settingRepository.DeleteAsync(entity);

            // The audit note tells operators that bonuses already generated for the period are not
            // removed by this delete.
            await _audit.WriteAsync(
                "BonusSetting.Delete", "KpiBonusSetting", id.ToString(),
                oldValue, null, currentUser,
                "Chạy lại sinh thưởng cho kỳ này để gỡ khoản đã sinh nếu cần");

            return new BaseResult { Result = Result.Success, Message = "Đã xoá dòng cấu hình thưởng" };
        }

        /// <summary>
        /// Targets a single period. Rows are taken from an optional copy-source period and then
        /// from model.Items, with sent items replacing copies for the same employee. Each employee
        /// then gets a create, an overwrite, a skip or an error, and one row's failure does not
        /// stop the others.
        /// </summary>
        public async Task<BaseResult> BulkAssign(KpiBonusSettingBulkModel model, CurrentUser currentUser)
        {
            // The period is checked up front as well as in BuildAsync, so a bad target period
            // fails once instead of producing one error per candidate.
            if (model.PeriodMonth < 1 || model.PeriodMonth > 12)
                return Failed("Tháng của kỳ phải từ 1 đến 12");

            if (model.PeriodYear < 2020 || model.PeriodYear > 2100)
                return Failed("Năm của kỳ không hợp lệ");

            // Gom các dòng nguồn: copy từ kỳ cũ sang kỳ đích, sau đó thêm danh
            // sách gửi thẳng — danh sách này đè bản copy của cùng nhân viên.
            var candidates = new System.Collections.Generic.List<KpiBonusSettingModel>();

            // Copying happens only when both source year and source month are given; one without
            // the other is ignored.
            if (model.CopyFromYear.HasValue && model.CopyFromMonth.HasValue)
            {
                var sourceQuery = _settingRepository.Query()
                    .Where(s => s.PeriodYear == model.CopyFromYear.Value
                                && s.PeriodMonth == model.CopyFromMonth.Value);

                // An empty UserIds list means copy every row of the source period; a non-empty
                // list limits the copy to those employees.
                if (model.UserIds.Count > 0)
                {
                    var ids = model.UserIds;
                    sourceQuery = sourceQuery.Where(s => ids.Contains(s.UserId));
                }

                var source = await sourceQuery.ToListAsync();

                // Copied rows keep their score source, policy, amount and note but take the target
                // period. Each one is still rebuilt and re-checked by BuildAsync later, so
                // inactive policies or out-of-scope employees are reported as errors.
                candidates.AddRange(source.Select(s => new KpiBonusSettingModel
                {
                    UserId = s.UserId,
                    PeriodYear = model.PeriodYear,
                    PeriodMonth = model.PeriodMonth,
                    ScoreSubjectKind = s.ScoreSubjectKind,
                    ScoreSubjectId = s.ScoreSubjectId,
                    BonusPolicyId = s.BonusPolicyId,
                    BaseBonusAmount = s.BaseBonusAmount,
                    Note = s.Note,
                }));
            }

            // model.Items is changed in place: every sent item is forced to the target period,
            // whatever period it carried.
            foreach (var item in model.Items)
            {
                item.PeriodYear = model.PeriodYear;
                item.PeriodMonth = model.PeriodMonth;

                // Nhân viên được gửi đè bản copy từ kỳ cũ (danh sách gửi thẳng
                // luôn thắng) và không nhân đôi dòng.
                candidates.RemoveAll(c => c.UserId == item.UserId);
                // Because earlier entries for the same user are removed before each add, a user
                // sent twice in Items keeps only the last item.
                candidates.Add(item);
            }

            // Fails here only when both the copy source and Items produced nothing.
            if (candidates.Count == 0)
                return Failed("Không có dòng nào để gán — kỳ nguồn trống hoặc chưa gửi danh sách");

            // The target period's rows are loaded once and keyed by UserId. ToDictionaryAsync
            // throws if two rows in that period share a UserId.
            var existingOfPeriod = await _settingRepository.Query()
                .Where(s => s.PeriodYear == model.PeriodYear && s.PeriodMonth == model.PeriodMonth)
                .ToDictionaryAsync(s => s.UserId);

            var now = DateTimeOffset.Now;
            // These counters feed the summary message and decide overall success.
            int created = 0, updated = 0, skipped = 0;
            var errors = new System.Collections.Generic.List<string>();

            // Distinct theo UserId, giữ dòng đầu tiên.
            foreach (var c in candidates.DistinctBy(c2 => c2.UserId))
            {
                existingOfPeriod.TryGetValue(c.UserId, out var existing);

                // Skipped rows are counted before BuildAsync, so they are neither validated nor
                // scope-checked.
                if (existing != null && !model.OverwriteExisting)
                {
                    skipped++;
                    continue;
                }

                // Each candidate does its own user, policy, agency and visibility lookups, so the
                // number of queries grows with the number of candidates.
                var (entity, buildError) = await BuildAsync(c, currentUser);
                if (buildError != null)
                {
                    // The error is collected with the employee id and the loop goes on to the next
                    // candidate.
                    errors.Add($"nhân viên #{c.UserId}: {buildError}");
                    continue;
                }

                if (existing == null)
                {
                    entity.CreatedTime = now;
                    entity.CreatedBy = currentUser.UserId;
                    entity.CreatedByUserName = currentUser.UserName;
                    entity.UpdatedTime = now;
                    entity.UpdatedBy = currentUser.UserId;
                    entity.UpdatedByUserName = currentUser.UserName;

                    await _settingRepository.InsertAsync(entity);
                    created++;

                    await _audit.WriteAsync(
                        "BonusSetting.Create", "KpiBonusSetting", entity.Id.ToString(),
                        null, Snapshot(entity), currentUser, "gán hàng loạt");
                }
                else
                {
                    // UserId and period are not reassigned here because the row was matched on
                    // exactly those values.
                    var oldValue = Snapshot(existing);

                    // Ghi đè nguồn điểm, mẫu thưởng, tiền gốc và ghi chú của dòng đã có.
                    existing.ScoreSubjectKind = entity.ScoreSubjectKind;
                    existing.ScoreSubjectId = entity.ScoreSubjectId;
                    existing.BonusPolicyId = entity.BonusPolicyId;
                    existing.BaseBonusAmount = entity.BaseBonusAmount;
                    existing.Note = entity.Note;
                    existing.UpdatedTime = now;
                    existing.UpdatedBy = currentUser.UserId;
                    existing.UpdatedByUserName = currentUser.UserName;

                    await _settingRepository.UpdateAsync(existing);
                    updated++;

                    await _audit.WriteAsync(
                        "BonusSetting.Update", "KpiBonusSetting", existing.Id.ToString(),
                        oldValue, Snapshot(existing), currentUser, "gán hàng loạt");
                }
            }

            // Example: 4 candidates give 1 created, 1 updated, 1 skipped and 1 error, and the
            // message lists all four counts followed by the error text.
            var message = $"Đã gán {created} dòng mới, cập nhật {updated} dòng, bỏ qua {skipped} dòng đã có";

            if (errors.Count > 0)
                message += $". {errors.Count} dòng lỗi: {string.Join("; ", errors)}";

            // Success needs at least one insert or update. A run that only skipped or only failed
            // reports Failed, even though nothing is wrong with the skips.
            return new BaseResult
            {
                Result = (created + updated) > 0 ? Result.Success : Result.Failed,
                Message = message
            };
        }

        /// <summary>
        /// Dựng + validate entity từ model (dùng chung cho create/update/gán hàng loạt).
        /// Nguồn điểm là bản thân → chốt về chính nhân viên; ngược lại → bưu cục/khu vực
        /// phải tồn tại và nằm trong phạm vi của người thao tác.
        /// </summary>
        private async Task<(KpiBonusSetting Entity, string Error)> BuildAsync(KpiBonusSettingModel model, CurrentUser currentUser)
        {
            // Checks run cheapest first: ranges and enum membership before any database lookup,
            // then the employee, their scope, the policy and finally the score source.
            if (model.PeriodMonth < 1 || model.PeriodMonth > 12)
                return (null, "Tháng của kỳ phải từ 1 đến 12");

            if (model.PeriodYear < 2020 || model.PeriodYear > 2100)
                return (null, "Năm của kỳ không hợp lệ");

            if (model.BaseBonusAmount < 0)
                return (null, "Mức tiền gốc không được âm");

            // Enum.IsDefined rejects integer values cast into the enum that have no named member.
            if (!Enum.IsDefined(typeof(KpiSubjectKind), model.ScoreSubjectKind))
                return (null, "Loại chủ thể nguồn điểm không hợp lệ");

            var user = await _userRepository.Query().FirstOrDefaultAsync(u => u.Id == model.UserId);
            if (user == null) return (null, "Không tìm thấy nhân viên");

            if (!(await CanTouchUserAsync(model.UserId, currentUser.UserId)))
                return (null, "Nhân viên nằm ngoài phạm vi bạn được cấu hình thưởng");

            // Any policy id that does not exist or is inactive stops the build; an existing row
            // that points at a since-disabled policy cannot be saved unchanged.
            var policy = await _policyRepository.Query().FirstOrDefaultAsync(p => p.Id == model.BonusPolicyId);
            if (policy == null) return (null, "Không tìm thấy mẫu thưởng");

            if (!policy.IsActive)
                return (null, $"Mẫu thưởng '{policy.Name}' đang tắt hiệu lực — chọn mẫu khác hoặc bật lại mẫu");

            var scoreSubjectId = model.ScoreSubjectId;

            // For the User kind, a ScoreSubjectId of 0 means self. With UserId 15, a subject of 0
            // or 15 becomes 15, while 7 is rejected.
            if (model.ScoreSubjectKind == KpiSubjectKind.User)
            {
                // Nguồn điểm là bản thân thì chủ thể luôn chốt về chính nhân viên.
                if (scoreSubjectId != 0 && scoreSubjectId != model.UserId)
                    return (null, "Nguồn điểm là bản thân thì chủ thể nguồn điểm phải là chính nhân viên đó");

                scoreSubjectId = model.UserId;
            }
            else
            {
                // Any defined kind other than User is looked up as an agency and must be within
                // the caller's agency scope.
                var agency = await _agencyRepository.Query().FirstOrDefaultAsync(a => a.Id == scoreSubjectId);
                if (agency == null) return (null, "Không tìm thấy bưu cục/khu vực làm nguồn điểm");

                if (!(await CanTouchAgencyAsync(scoreSubjectId, currentUser.UserId)))
                    return (null, "Bưu cục/khu vực nguồn điểm nằm ngoài phạm vi bạn được cấu hình thưởng");
            }

            // Id is copied from the model and is 0 for new rows. Audit fields are left for the
            // caller to set, because insert and update set them differently.
            var entity = new KpiBonusSetting
            {
                Id = model.Id,
                UserId = model.UserId,
                PeriodYear = model.PeriodYear,
                PeriodMonth = model.PeriodMonth,
                ScoreSubjectKind = model.ScoreSubjectKind,
                ScoreSubjectId = scoreSubjectId,
                BonusPolicyId = model.BonusPolicyId,
                BaseBonusAmount = model.BaseBonusAmount,
                Note = model.Note
            };

            return (entity, null);
        }

        /// <summary>Người thao tác xem được tất cả hoặc nhân viên nằm trong danh sách nhìn thấy.</summary>
        private async Task<bool> CanTouchUserAsync(int subjectUserId, int currentUserId)
        {
            if (await _visibility.CanViewAllAsync(currentUserId))
                return true;

            var visibleUserIds = await _visibility.GetVisibleUserIdsAsync(currentUserId);

            return visibleUserIds.Contains(subjectUserId);
        }

        /// <summary>
        /// Same rule as CanTouchUserAsync, but it checks the agency ids the resolver returns.
        /// </summary>
        private async Task<bool> CanTouchAgencyAsync(int agencyId, int currentUserId)
        {
            if (await _visibility.CanViewAllAsync(currentUserId))
                return true;

            var visibleAgencyIds = await _visibility.GetVisibleAgencyIdsAsync(currentUserId);

            return visibleAgencyIds.Contains(agencyId);
        }

        /// <summary>
        /// BonusPolicyName falls back to an empty string when the BonusPolicy navigation is not
        /// loaded.
        /// </summary>
        private static KpiBonusSettingItem ToItem(KpiBonusSetting entity)
        {
            return new KpiBonusSettingItem
            {
                Id = entity.Id,
                UserId = entity.UserId,
                PeriodYear = entity.PeriodYear,
                PeriodMonth = entity.PeriodMonth,
                ScoreSubjectKind = entity.ScoreSubjectKind,
                ScoreSubjectId = entity.ScoreSubjectId,
                BonusPolicyId = entity.BonusPolicyId,
                BonusPolicyName = entity.BonusPolicy?.Name ?? string.Empty,
                BaseBonusAmount = entity.BaseBonusAmount,
                Note = entity.Note
            };
        }

        /// <summary>
        /// Lấy tên hiển thị của nhân viên và bưu cục/khu vực theo id có trong các dòng.
        /// </summary>
        private async Task FillDisplayNamesAsync(System.Collections.Generic.List<KpiBonusSettingItem> items)
        {
            // Returns early on an empty list, which also skips two database queries for an empty
            // page.
            if (items.Count == 0) return;

            // Row owners and User-kind score subjects are combined into one id list, so a single
            // user query serves both names.
            var userIds = items.Select(i => i.UserId)
                .Concat(items.Where(i => i.ScoreSubjectKind == KpiSubjectKind.User).Select(i => i.ScoreSubjectId))
                .Distinct()
                .ToList();

            var users = await _userRepository.QueryAll()
                .Where(u => userIds.Contains(u.Id))
                .ToDictionaryAsync(u => u.Id, u => u.FullName ?? string.Empty);

            // Only Post-kind subjects are looked up as agencies, and the query is skipped when
            // there are none.
            var agencyIds = items.Where(i => i.ScoreSubjectKind == KpiSubjectKind.Post)
                .Select(i => i.ScoreSubjectId)
                .Distinct()
                .ToList();

            var agencies = agencyIds.Count == 0
                ? new System.Collections.Generic.Dictionary<int, string>()
                : await _agencyRepository.QueryAll()
                    .Where(a => agencyIds.Contains(a.Id))
                    .ToDictionaryAsync(a => a.Id, a => a.Name ?? string.Empty);

            foreach (var item in items)
            {
                item.UserName = users.TryGetValue(item.UserId, out var un) ? un : string.Empty;

                // Names that are not found become empty strings. Any subject kind other than User
                // is read from the agency dictionary, which holds only Post ids.
                item.ScoreSubjectName = item.ScoreSubjectKind == KpiSubjectKind.User
                    ? (users.TryGetValue(item.ScoreSubjectId, out var sn) ? sn : string.Empty)
                    : (agencies.TryGetValue(item.ScoreSubjectId, out var pn) ? pn : string.Empty);
            }
        }

        /// <summary>
        /// Holds only the business fields, leaving out audit timestamps, so the old and new values
        /// in an audit entry differ only where the setting itself changed.
        /// </summary>
        private static object Snapshot(KpiBonusSetting entity)
        {
            return new
            {
                entity.Id,
                entity.UserId,
                entity.PeriodYear,
                entity.PeriodMonth,
                entity.ScoreSubjectKind,
                entity.ScoreSubjectId,
                entity.BonusPolicyId,
                entity.BaseBonusAmount,
                entity.Note
            };
        }

        private static BaseResult Failed(string message)
        {
            return new BaseResult { Result = Result.Failed, Message = message };
        }
    }
}
