/*
 * Runs three changes on an internal price version: regenerating a draft's cells from a coefficient
 * and rounding step, approving a draft, and cancelling a version. Each public method follows the
 * same order: it checks the actor's permission, loads the version by id, checks its status (plus
 * an optimistic-concurrency check for generate and approve), validates the input, then stamps and
 * saves. Generate and approve write inside a repository transaction that is rolled back on any
 * exception, and then return an Error result. Approval gathers every blocking error and warning
 * through EvaluateApproval before writing. After saving, it checks for overlaps again inside the
 * transaction and then notifies affected agencies.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Network;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Network;
using Lada.Framework.Data.Domains.Network;
using Lada.Framework.Data.Repositories;
using Lada.Framework.DTO;
using Lada.Framework.Infrastructures.Services.Network;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace Soldevel.BackEnd.Infrastructures.Services.Network
{
    public partial class InternalPriceService : IInternalPriceService
    {
        // ---------------------------------------------------------------
        // Sinh bảng giá từ hệ số
        // ---------------------------------------------------------------

        /// <summary>
        /// Sinh lại ô giá của bản nháp theo hệ số và bước làm tròn; ô đã sửa tay chỉ bị
        /// ghi đè khi được yêu cầu.
        /// </summary>
        public async Task<InternalPriceResult<InternalPriceVersionItem>> GenerateAsync(int id, InternalPriceGenerateModel model, InternalPriceActor actor)
        {
            // Permission is checked before the version is even loaded, so an actor without
            // CanManage gets Forbidden even for an id that does not exist.
            var access = await GetAccessAsync(actor.UserId);
            if (!access.Flags.CanManage)
            {
                return InternalPriceResult<InternalPriceVersionItem>.Forbidden("Cần quyền soạn bảng giá nội bộ.");
            }

            if (model is null)
            {
                return InternalPriceResult<InternalPriceVersionItem>.Fail("Thiếu dữ liệu.");
            }

            var version = await _versionRepo.Query().FirstOrDefaultAsync(v => v.Id == id);
            if (version is null)
            {
                return InternalPriceResult<InternalPriceVersionItem>.NotFound("Không tìm thấy phiên bản bảng giá.");
            }

            // Only Draft versions may be regenerated; Approved and Cancelled versions keep their
            // cell values unchanged.
            if (version.Status != InternalPriceVersionStatus.Draft)
            {
                return InternalPriceResult<InternalPriceVersionItem>.Fail("Chỉ sinh lại được bản nháp.");
            }

            // The caller sends the UpdatedTime it last saw; if IsStale reports a mismatch, the
            // request is refused instead of overwriting someone else's edits.
            if (IsStale(version, model.ExpectedUpdatedTime))
            {
                return InternalPriceResult<InternalPriceVersionItem>.Fail(ChangedMessage);
            }

            var coefficientError = InternalPriceGenerator.ValidateCoefficient(model.Coefficient);
            if (coefficientError is not null)
            {
                return InternalPriceResult<InternalPriceVersionItem>.Fail(coefficientError);
            }

            // A null RoundingStep in the request falls back to the step already stored on the
            // version, and whichever step is used is then saved back onto the version.
            var step = model.RoundingStep ?? version.RoundingStep;
            var roundingError = InternalPriceGenerator.ValidateRoundingStep(step);
            if (roundingError is not null)
            {
                return InternalPriceResult<InternalPriceVersionItem>.Fail(roundingError);
            }

            var cells = await _cellRepo.Query().Where(c => c.VersionId == id).ToListAsync();
            // The same cell objects passed to Regenerate are the ones stamped and saved below, so
            // any values it sets on them are persisted; the outcome only supplies the counts used
            // in the message.
            var outcome = InternalPriceGenerator.Regenerate(cells, model.Coefficient, step, model.OverwriteOverridden);
            var now = _clock();

            // The version records the coefficient and step used, and is marked FormulaGenerated,
            // even when some hand-edited cells were kept.
            version.DefaultCoefficient = model.Coefficient;
            version.RoundingStep = step;
            version.GenerationMode = InternalPriceGenerationMode.FormulaGenerated;
            Stamp(version, actor, now, false);

            // Every loaded cell is stamped with the same time as the version, including cells that
            // were kept unchanged.
            foreach (var cell in cells)
            {
                Stamp(cell, actor, now, false);
            }

            // The version and its cells are saved together, so a failure partway through leaves
            // neither half written.
            using var tx = _versionRepo.BeginTransaction();
            try
            {
                await _versionRepo.UpdateAsync(version);
                // A version with no cells skips the cell update entirely.
                if (cells.Count > 0)
                {
                    await _cellRepo.UpdateAsync(cells);
                }

                await tx.CommitAsync();
            }
            catch (Exception ex)
            {
                // On any exception the error is logged with the version id and a generic Error
                // result is returned, rather than letting the exception reach the caller.
                await tx.RollbackAsync();
                _logger.LogError(ex, "Sinh theo hệ số bảng giá nội bộ {Id} lỗi", id);
                return new InternalPriceResult<InternalPriceVersionItem> { Result = Result.Error, Message = "Lỗi hệ thống khi sinh giá." };
            }

            // The coefficient is shown with up to four decimals in vi-VN format, which uses a
            // comma separator: 1.25 prints as "1,25" and 1.23456 as "1,2346". The "kept" clause
            // appears only when at least one overridden cell was preserved.
            var detail = outcome.KeptOverriddenCount > 0
                ? $"Đã sinh lại {outcome.RegeneratedCount} ô theo hệ số {model.Coefficient.ToString("0.####", CultureInfo.GetCultureInfo("vi-VN"))}; giữ nguyên {outcome.KeptOverriddenCount} ô đã sửa tay."
                : $"Đã sinh lại {outcome.RegeneratedCount} ô theo hệ số {model.Coefficient.ToString("0.####", CultureInfo.GetCultureInfo("vi-VN"))}.";

            return InternalPriceResult<InternalPriceVersionItem>.Ok(await ItemAsync(version), detail);
        }

        // ---------------------------------------------------------------
        // Duyệt
        // ---------------------------------------------------------------

        /// <summary>
        /// Duyệt bản nháp: lệch khung niêm yết, chồng ngày hiệu lực hay tự duyệt đều chặn;
        /// hở ngày và ô 0 đồng chỉ cảnh báo.
        /// </summary>
        public async Task<InternalPriceResult<InternalPriceVersionItem>> ApproveAsync(int id, InternalPriceApproveModel model, InternalPriceActor actor)
        {
            // Approval requires CanApprove, and no stale check or draft check runs before it.
            var access = await GetAccessAsync(actor.UserId);
            if (!access.Flags.CanApprove)
            {
                return InternalPriceResult<InternalPriceVersionItem>.Forbidden("Cần quyền duyệt bảng giá nội bộ.");
            }

            var version = await _versionRepo.Query().FirstOrDefaultAsync(v => v.Id == id);
            if (version is null)
            {
                return InternalPriceResult<InternalPriceVersionItem>.NotFound("Không tìm thấy phiên bản bảng giá.");
            }

            if (version.Status != InternalPriceVersionStatus.Draft)
            {
                return InternalPriceResult<InternalPriceVersionItem>.Fail("Chỉ duyệt được bản nháp.");
            }

            // The model may be null here, in which case a null expected time is passed to IsStale.
            if (IsStale(version, model?.ExpectedUpdatedTime))
            {
                return InternalPriceResult<InternalPriceVersionItem>.Fail(ChangedMessage);
            }

            // Đối chiếu ngay tại thời điểm duyệt.
            var versions = await _versionRepo.Query().Where(v => v.Kind == version.Kind).ToListAsync();
            // Every version of the same Kind is loaded so that overlap and gap checks can compare
            // this version's effective dates against its siblings.
            var infos = await LoadInfosAsync(versions);
            var cells = await _cellRepo.Query().Where(c => c.VersionId == id).ToListAsync();

            // Khung là mốc niêm yết: bảng nháp phải phủ đủ mốc.
            var (_, frame) = await LoadListedFrameAsync(version.Kind);

            // The draft's cells are compared against the currently listed frame; any missing,
            // extra or changed step makes frameCheck not aligned, which blocks approval.
            var frameCheck = InternalPriceFrame.Compare(frame.Entries, cells);

            // Scope problems are computed from the agency ids recorded for this version, and each
            // one becomes a blocking error.
            var scopeProblems = await ScopeProblemsAsync(version.ScopeType, infos[version.Id].AgencyIds);

            var (errors, warnings) = EvaluateApproval(version, infos, cells, frameCheck, actor, access, scopeProblems);
            if (errors.Count > 0)
            {
                // The first error becomes the headline message, and the full list is returned so
                // the caller can show every reason at once.
                return InternalPriceResult<InternalPriceVersionItem>.Fail(errors[0], errors);
            }

            var now = _clock();
            // Approval fields are set in memory only after validation passes; nothing is persisted
            // until the transaction below.
            version.Status = InternalPriceVersionStatus.Approved;
            version.ApprovedBy = actor.UserId;
            version.ApprovedByUserName = actor.UserName;
            version.ApprovedAt = now;
            version.UpdatedTime = now;

            // The status write and the overlap recheck share one transaction. Another version of
            // the same Kind approved after the earlier check would be caught here, and the write
            // undone.
            using var tx = _versionRepo.BeginTransaction();
            try
            {
                await _versionRepo.UpdateAsync(version);

                // Kiểm lại chồng ngày sau khi ghi trạng thái.
                var stored = await _versionRepo.Query().Where(v => v.Kind == version.Kind).ToListAsync();
                var storedInfos = await LoadInfosAsync(stored);
                // The recheck uses freshly queried versions that now include this version's
                // Approved status, unlike the in-memory infos used by EvaluateApproval.
                var overlaps = InternalPriceResolver.FindOverlaps(storedInfos[version.Id], storedInfos.Values);
                if (overlaps.Count > 0)
                {
                    // The rollback happens before returning, so the version stays a Draft in
                    // storage even though the in-memory object was already set to Approved.
                    await tx.RollbackAsync();
                    var lines = overlaps.Select(o => o.Message).ToList();
                    return InternalPriceResult<InternalPriceVersionItem> .Fail(lines[0], lines);
                }

                await tx.CommitAsync();
            }
            catch (Exception ex)
            {
                await tx.RollbackAsync();
                _logger.LogError(ex, "Duyệt bảng giá nội bộ {Id} lỗi", id);
                return new InternalPriceResult<InternalPriceVersionItem> { Result = Result.Error, Message = "Lỗi hệ thống khi duyệt." };
            }

            // The approval log runs only after a successful commit.
            _logger.LogInformation(
                "Bảng giá nội bộ {Code} ({Kind}) được duyệt bởi {User} ({UserId})",
                version.VersionCode, version.Kind, actor.UserName, actor.UserId);

            // Báo bưu cục bị ảnh hưởng — lỗi chỉ ghi log.
            if (_notifier is not null)
            {
                // Notification runs after the commit, and any exception is only logged, so a
                // notification failure never turns a saved approval into an error result.
                try
                {
                    var targets = await AffectedAgencyIdsAsync(version);
                    var notified = await _notifier.NotifyInternalPriceApprovedAsync(version, targets);
                    _logger.LogInformation(
                        "Bảng giá nội bộ {Code}: báo {Users} người của {Agencies} bưu cục",
                        version.VersionCode, notified, targets.Count);
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Bảng giá nội bộ {Code}: lỗi khi báo bưu cục sau duyệt", version.VersionCode);
                }
            }

            // Warnings such as a date gap or zero-value cells are passed back with a successful
            // result; they never block approval.
            return InternalPriceResult<InternalPriceVersionItem>.Ok(
                await ItemAsync(version), $"Đã duyệt {version.VersionCode}.", warnings);
        }

        /// <summary>
        /// Collects all problems instead of stopping at the first. The order in which errors are
        /// added decides which one the caller shows as the headline: permission, self-approval,
        /// dates, scope, empty cells, frame, invalid values, overlaps.
        /// </summary>
        private (List<string> Errors, List<string> Warnings) EvaluateApproval(
            InternalPriceVersion version,
            Dictionary<int, InternalPriceVersionInfo> infos,
            List<InternalPriceCell> cells,
            InternalPriceFrameCheck frameCheck,
            InternalPriceActor actor,
            InternalPriceAccess access,
            List<string> scopeProblems)
        {
            var errors = new List<string>();
            var warnings = new List<string>();

            if (!access.Flags.CanApprove)
            {
                errors.Add("Cần quyền duyệt bảng giá nội bộ.");
            }

            // Self-approval is judged against both the creator and the last updater; IsFounder is
            // passed in so the rule can treat that flag differently.
            var selfApproval = InternalPriceRules.CheckSelfApproval(actor.UserId, access.Flags.IsFounder, version.CreatedBy, version.UpdatedBy);
            if (selfApproval is not null)
            {
                errors.Add(selfApproval);
            }

            // Date checks return an error and a warning separately, so one call can both block
            // approval and add a warning.
            var (dateError, dateWarning) = InternalPriceRules.CheckApprovalDates(version.EffectiveFrom, version.EffectiveTo, Today);
            if (dateError is not null)
            {
                errors.Add(dateError);
            }

            if (dateWarning is not null)
            {
                warnings.Add(dateWarning);
            }

            errors.AddRange(scopeProblems);

            if (cells.Count == 0)
            {
                errors.Add("Phiên bản chưa có ô giá nào.");
            }

            // Lệch khung niêm yết chặn duyệt.
            if (!frameCheck.IsAligned)
            {
                errors.Add($"Lệch khung niêm yết: thiếu {frameCheck.MissingCount}, thừa {frameCheck.ExtraCount}, đổi {frameCheck.ChangedCount} nấc — xem tab Lệch khung, tạo nháp mới từ khung hiện tại (hoặc sao chép bản này) rồi duyệt.");
            }

            // Counts cells whose value fails ValidateValue. For example, three bad cells produce a
            // single message saying three cells are invalid, not three messages.
            var invalidValues = cells.Count(c => InternalPriceGenerator.ValidateValue(c.Value) is not null);
            if (invalidValues > 0)
            {
                errors.Add($"{invalidValues} ô có giá không hợp lệ (âm hoặc lẻ đồng).");
            }

            // Giá 0 đồng chỉ cảnh báo, không chặn.
            var zeroCount = cells.Count(c => c.Value == 0M);
            // For example, cells valued 0, 0 and 15000 add the warning that 2 cells are at 0 dong.
            if (zeroCount > 0)
            {
                warnings.Add($"{zeroCount} ô đang bằng 0 đồng.");
            }

            // Chồng ngày hiệu lực với bản khác cùng loại chặn duyệt.
            var overlaps = InternalPriceResolver.FindOverlaps(infos[version.Id], infos.Values);
            // Each overlap found adds its own message, so several overlapping siblings produce
            // several errors.
            errors.AddRange(overlaps.Select(o => o.Message));

            // Hở ngày hiệu lực chỉ cảnh báo.
            var gap = InternalPriceResolver.GapWarning(infos[version.Id], infos.Values);
            if (gap is not null)
            {
                warnings.Add(gap);
            }

            return (errors, warnings);
        }

        // ---------------------------------------------------------------
        // Huỷ
        // ---------------------------------------------------------------

        /// <summary>
        /// Huỷ được bản nháp, hoặc bản duyệt chưa được dùng (Ví bưu cục hoặc đơn); đã dùng
        /// thì đặt <c>EffectiveTo</c> thay vì huỷ.
        /// </summary>
        public async Task<InternalPriceResult<InternalPriceVersionItem>> CancelAsync(int id, InternalPriceCancelModel model, InternalPriceActor actor)
        {
            // Cancelling needs approve permission, not manage permission, even when the version is
            // only a draft.
            var access = await GetAccessAsync(actor.UserId);
            if (!access.Flags.CanApprove)
            {
                return InternalPriceResult<InternalPriceVersionItem>.Forbidden("Huỷ bảng giá nội bộ cần quyền duyệt.");
            }

            var version = await _versionRepo.Query().FirstOrDefaultAsync(v => v.Id == id);
            if (version is null)
            {
                return InternalPriceResult<InternalPriceVersionItem>.NotFound("Không tìm thấy phiên bản bảng giá.");
            }

            // An already cancelled version is refused before the reason is checked, so the caller
            // sees that message first.
            if (version.Status == InternalPriceVersionStatus.Cancelled)
            {
                return InternalPriceResult<InternalPriceVersionItem>.Fail("Bản này đã huỷ.");
            }

            // The ledger check runs only for Approved versions and only when a ledger service is
            // present. Drafts, and every version when _ledger is null, skip it.
            if (version.Status == InternalPriceVersionStatus.Approved && _ledger is not null && await _ledger.IsPriceVersionUsedAsync(version.Id))
            {
                return InternalPriceResult<InternalPriceVersionItem>.Fail("Bản đã được dùng để ghi Ví bưu cục (hoặc đơn đã neo vào bản này) — không huỷ được; đặt ngày ngừng áp dụng thay vì huỷ.");
            }

            // The reason is length-checked after Text processes it, with both bounds inclusive. A
            // 2-character reason is rejected, 3 is accepted, 1000 is accepted and 1001 is
            // rejected.
            var reason = Text(model?.Reason);
            if (reason.Length < 3)
            {
                return InternalPriceResult<InternalPriceVersionItem>.Fail("Ghi lý do huỷ (ít nhất 3 ký tự).");
            }

            if (reason.Length > 1000)
            {
                return InternalPriceResult<InternalPriceVersionItem>.Fail("Lý do tối đa 1.000 ký tự.");
            }

            // Drafts and unused approved versions are cancelled the same way, with who, when and
            // why recorded on the version.
            var now = _clock();
            version.Status = InternalPriceVersionStatus.Cancelled;
            version.CancelledBy = actor.UserId;
            version.CancelledByUserName = actor.UserName;
            version.CancelledAt = now;
            version.CancelReason = reason;
            version.UpdatedTime = now;
            // Unlike generate and approve, this is a single update with no transaction and no
            // stale-time check.
            await _versionRepo.UpdateAsync(version);

            _logger.LogInformation(
                "Bảng giá nội bộ {Code} bị huỷ bởi {User} ({UserId}): {Reason}",
                version.VersionCode, actor.UserName, actor.UserId, reason);

            return InternalPriceResult<InternalPriceVersionItem>.Ok(await ItemAsync(version), $"Đã huỷ {version.VersionCode}.");
        }
    }
}
