/*
 * Creates and edits draft versions of an internal price table whose grid is the default customer's
 * listed-price frame. CreateDraftAsync checks manage rights, validates the model, and can copy
 * from a source version of the same kind. It then picks or checks a version code, builds cells
 * from the frame, and inserts the version, its scope rows and its cells in one transaction.
 * UpdateDraftAsync works only on a Draft whose stored state still matches the caller's
 * ExpectedUpdatedTime. It validates the header and each submitted cell, and saves the header, the
 * scopes and only the cells that changed, again in one transaction.
 */
using Soldevel.BackEnd.Infrastructures.DTO.Items.Network;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Network;
using Lada.Framework.Data.Domains.Network;
using Lada.Framework.Data.Domains.Orders;
using Lada.Framework.Data.Repositories;
using Lada.Framework.Infrastructures.Services.Network;
using Microsoft.EntityFrameworkCore;

namespace Soldevel.BackEnd.Infrastructures.Services.Network;

/// <summary>Xem & soạn bảng giá nội bộ — khung lưới = bảng niêm yết của khách mặc định, áp dụng theo vùng/đại lý.</summary>
public partial class InternalPriceService : IInternalPriceService
{
    public async Task<InternalPriceResult<InternalPriceVersionItem>> CreateDraftAsync(
        InternalPriceVersionCreateModel model, InternalPriceActor actor)
    {
        // Rights are checked before the model's null check, so a caller without manage rights gets
        // Forbidden even when the model is missing.
        var access = await GetAccessAsync(actor.UserId);
        if (!access.Flags.CanManage)
            return InternalPriceResult<InternalPriceVersionItem>.Forbidden("Cần quyền soạn bảng giá nội bộ.");
        if (model == null)
            return InternalPriceResult<InternalPriceVersionItem>.Fail("Thiếu dữ liệu.");

        // Problems are collected rather than returned one by one, so the caller sees all of them
        // at once; the first one becomes the message and the full list goes along with it.
        var errors = new List<string>();
        if (!Enum.IsDefined(model.Kind)) errors.Add("Bảng giá không hợp lệ.");
        if (model.EffectiveFrom == default) errors.Add("Chưa chọn ngày bắt đầu áp dụng.");
        // The order check is skipped when the start date is missing, so no second error is raised
        // on top of the missing-date one. Only calendar dates are compared, so an end on the same
        // day as the start fails even at a later hour.
        if (model.EffectiveTo.HasValue && model.EffectiveFrom != default
            && model.EffectiveTo.Value.Date <= model.EffectiveFrom.Date)
            errors.Add("Ngày ngừng áp dụng phải sau ngày bắt đầu.");
        var stepProblem = InternalPriceGenerator.ValidateRoundingStep(model.RoundingStep);
        if (stepProblem != null) errors.Add(stepProblem);
        if (!Enum.IsDefined(model.GenerationMode)) errors.Add("Cách sinh giá không hợp lệ.");
        // A coefficient is required only for a fresh draft in Coefficient mode. In every other
        // case it is optional, but any value given must still pass ValidateCoefficient.
        if (model.SourceVersionId == null && model.GenerationMode == InternalPriceGenerationMode.Coefficient)
        {
            if (model.DefaultCoefficient == null) errors.Add("Chưa nhập hệ số chung.");
            else
            {
                var coefficientProblem = InternalPriceGenerator.ValidateCoefficient(model.DefaultCoefficient.Value);
                if (coefficientProblem != null) errors.Add(coefficientProblem);
            }
        }
        else if (model.DefaultCoefficient != null)
        {
            var coefficientProblem = InternalPriceGenerator.ValidateCoefficient(model.DefaultCoefficient.Value);
            if (coefficientProblem != null) errors.Add(coefficientProblem);
        }
        if (Text(model.Name).Length > 256) errors.Add("Tên tối đa 256 ký tự.");
        if (Text(model.Note).Length > 1000) errors.Add("Ghi chú tối đa 1.000 ký tự.");
        errors.AddRange(await ScopeProblemsAsync(model.ScopeType, model.AgencyIds));
        if (errors.Count > 0) return InternalPriceResult<InternalPriceVersionItem>.Fail(errors[0], errors);

        // When nothing is copied, source stays null and sourceCells stays empty; later steps
        // branch on source != null.
        InternalPriceVersion source = null;
        List<InternalPriceCell> sourceCells = [];
        if (model.SourceVersionId != null)
        {
            // These source checks return early, after the collected errors have already passed.
            source = await _versionRepo.Query().FirstOrDefaultAsync(v => v.Id == model.SourceVersionId.Value);
            if (source == null) return InternalPriceResult<InternalPriceVersionItem>.Fail("Không tìm thấy bản nguồn để sao chép.");
            if (source.Kind != model.Kind) return InternalPriceResult<InternalPriceVersionItem>.Fail("Chỉ sao chép được từ bản cùng bảng.");
            sourceCells = await _cellRepo.Query().Where(c => c.VersionId == source.Id).ToListAsync();
        }

        // Mã phiên bản: người dùng tự đặt (kiểm trùng) hoặc hệ thống gợi ý theo mẫu trong cấu hình.
        var existingCodes = await _versionRepo.Query().Select(v => v.VersionCode).ToListAsync();
        // A blank code is replaced by a suggestion built from the configured pattern, the kind,
        // the start date and every existing code. A typed code is trimmed and validated, then
        // rejected if any existing code matches it ignoring case.
        string code;
        if (string.IsNullOrWhiteSpace(model.VersionCode))
            code = InternalPriceRules.SuggestVersionCode(await VersionCodePatternAsync(), model.Kind,
                model.EffectiveFrom.Date, existingCodes);
        else
        {
            code = model.VersionCode.Trim();
            var codeProblem = InternalPriceRules.ValidateVersionCode(code);
            if (codeProblem != null) return InternalPriceResult<InternalPriceVersionItem>.Fail(codeProblem);
            if (existingCodes.Any(c => string.Equals(c, code, StringComparison.OrdinalIgnoreCase)))
                return InternalPriceResult<InternalPriceVersionItem>.Fail($"Mã phiên bản {code} đã có — chọn mã khác.");
        }

        // The frame of listed tiers is snapshotted at creation. An empty frame aborts the create
        // and returns the frame's own warnings.
        var (baseCustomerId, frame) = await LoadListedFrameAsync(model.Kind);
        if (frame.Entries.Count == 0)
            return InternalPriceResult<InternalPriceVersionItem>.Fail(
                "Bảng giá niêm yết của khách mặc định đang trống — không có khung nấc để chụp.", frame.Warnings);

        // The coefficient drives cell generation only in Coefficient mode. In Manual mode a
        // supplied DefaultCoefficient is validated but not used to price cells.
        decimal? coefficient = model.GenerationMode == InternalPriceGenerationMode.Coefficient
            ? model.DefaultCoefficient : null;
        var cells = source != null
            ? InternalPriceGenerator.CopyCells(frame.Entries, sourceCells, coefficient, model.RoundingStep)
            : InternalPriceGenerator.CreateCells(frame.Entries, coefficient, model.RoundingStep);

        var now = _clock();
        // A copy inherits GenerationMode from its source, and its DefaultCoefficient falls back to
        // the source's when the model gives none. A fresh draft stores the coefficient only in
        // Coefficient mode. A blank name becomes the kind's name plus the code.
        var version = new InternalPriceVersion
        {
            Kind = model.Kind,
            VersionCode = code,
            Name = string.IsNullOrWhiteSpace(model.Name)
                ? $"{InternalPriceRules.KindName(model.Kind)} {code}" : model.Name.Trim(),
            Note = string.IsNullOrWhiteSpace(model.Note) ? null : model.Note.Trim(),
            Status = InternalPriceVersionStatus.Draft,
            EffectiveFrom = model.EffectiveFrom.Date,
            EffectiveTo = model.EffectiveTo?.Date,
            ScopeType = model.ScopeType,
            GenerationMode = source != null ? source.GenerationMode : model.GenerationMode,
            DefaultCoefficient = source == null ? coefficient : model.DefaultCoefficient ?? source.DefaultCoefficient,
            RoundingStep = model.RoundingStep,
            BaseCustomerId = baseCustomerId,
            BaseSnapshotAt = now,
            SourceVersionId = source?.Id
        };
        // The version is stamped with the same now value that is reused for the scope rows and
        // cells, so all rows created together carry one timestamp.
        Stamp(version, actor, now, true);

        using var tx = _versionRepo.BeginTransaction();
        try
        {
            // version.Id is read after this insert to link the scope rows and cells, so the insert
            // must stay ahead of them.
            await _versionRepo.InsertAsync(version);
            var scopes = ScopeRows(version.Id, model.ScopeType, model.AgencyIds, actor, now);
            // An empty scope list is skipped rather than inserted.
            if (scopes.Count > 0) await _scopeRepo.InsertAsync(scopes);
            foreach (var c in cells)
            {
                c.VersionId = version.Id;
                Stamp(c, actor, now, true);
            }
            await _cellRepo.InsertAsync(cells);
            await tx.CommitAsync();
        }
        catch (Exception ex)
        {
            // Any failure rolls back the whole transaction, so no version is left without its
            // cells. It is logged with kind and code and returned as an Error result.
            await tx.RollbackAsync();
            _logger.LogError(ex, "Tạo nháp bảng giá nội bộ {Kind} {Code} lỗi", model.Kind, code);
            return new InternalPriceResult<InternalPriceVersionItem> { Result = Lada.Framework.DTO.Result.Error, Message = "Lỗi hệ thống khi tạo nháp." };
        }

        // ToList makes a new list, so the warnings added below never change frame.Warnings.
        var warnings = frame.Warnings.ToList();
        if (source != null)
        {
            // Bản vừa sao chép: nói rõ nấc nào không có trong bản nguồn / bản nguồn thừa (không chép).
            var diff = InternalPriceFrame.Compare(frame.Entries, sourceCells);
            if (diff.MissingCount > 0)
                warnings.Add($"{diff.MissingCount} nấc mới của bảng niêm yết chưa có trong bản nguồn — đã sinh theo hệ số chung (hoặc 0 nếu không có hệ số), kiểm lại trước khi duyệt.");
            if (diff.ExtraCount > 0)
                warnings.Add($"{diff.ExtraCount} nấc của bản nguồn không còn trong bảng niêm yết — không chép.");
        }
        var item = await ItemAsync(version);
        return InternalPriceResult<InternalPriceVersionItem>.Ok(item, $"Đã tạo nháp {code}.", warnings);
    }

    public async Task<InternalPriceResult<InternalPriceVersionItem>> UpdateDraftAsync(
        int id, InternalPriceVersionUpdateModel model, InternalPriceActor actor)
    {
        // The same rights check as in create runs before anything is loaded.
        var access = await GetAccessAsync(actor.UserId);
        if (!access.Flags.CanManage)
            return InternalPriceResult<InternalPriceVersionItem>.Forbidden("Cần quyền soạn bảng giá nội bộ.");
        if (model == null) return InternalPriceResult<InternalPriceVersionItem>.Fail("Thiếu dữ liệu.");

        var version = await _versionRepo.Query().FirstOrDefaultAsync(v => v.Id == id);
        if (version == null) return InternalPriceResult<InternalPriceVersionItem>.NotFound("Không tìm thấy phiên bản bảng giá.");
        // Approved or cancelled versions are locked; only Draft passes.
        if (version.Status != InternalPriceVersionStatus.Draft)
            return InternalPriceResult<InternalPriceVersionItem>.Fail("Chỉ sửa được bản nháp — bản đã duyệt / đã huỷ bị khoá.");
        // The update is rejected when the stored version no longer matches the caller's
        // ExpectedUpdatedTime, so a second editor's save is not silently overwritten.
        if (IsStale(version, model.ExpectedUpdatedTime))
            return InternalPriceResult<InternalPriceVersionItem>.Fail(ChangedMessage);

        var errors = new List<string>();
        // Unlike create, a code is required here. The uniqueness query runs only when the code
        // differs from the current one ignoring case, so changing only the letter case never hits
        // the database.
        var code = Text(model.VersionCode);
        var codeProblem = InternalPriceRules.ValidateVersionCode(code);
        if (codeProblem != null) errors.Add(codeProblem);
        else if (!string.Equals(code, version.VersionCode, StringComparison.OrdinalIgnoreCase)
            && await _versionRepo.Query().AnyAsync(v => v.Id != id && v.VersionCode == code))
            errors.Add($"Mã phiên bản {code} đã có — chọn mã khác.");
        // A name is also required here, whereas create falls back to a generated name.
        if (string.IsNullOrWhiteSpace(model.Name)) errors.Add("Chưa nhập tên phiên bản.");
        if (Text(model.Name).Length > 256) errors.Add("Tên tối đa 256 ký tự.");
        if (Text(model.Note).Length > 1000) errors.Add("Ghi chú tối đa 1.000 ký tự.");
        if (model.EffectiveFrom == default) errors.Add("Chưa chọn ngày bắt đầu áp dụng.");
        if (model.EffectiveTo.HasValue
            && model.EffectiveTo.Value.Date <= model.EffectiveFrom.Date)
            errors.Add("Ngày ngừng áp dụng phải sau ngày bắt đầu.");
        var stepProblem = InternalPriceGenerator.ValidateRoundingStep(model.RoundingStep);
        if (stepProblem != null) errors.Add(stepProblem);
        errors.AddRange(await ScopeProblemsAsync(model.ScopeType, model.AgencyIds));

        // All of the version's cells are loaded and indexed by Id. A submitted line whose Id is
        // not among them is reported and skipped.
        var cells = await _cellRepo.Query().Where(c => c.VersionId == id).ToListAsync();
        var byId = cells.ToDictionary(c => c.Id);
        var touched = new List<InternalPriceCell>();
        foreach (var line in model.Cells ?? [])
        {
            if (!byId.TryGetValue(line.Id, out var cell))
            { errors.Add($"Ô {line.Id} không thuộc phiên bản này."); continue; }
            decimal value;
            // With a coefficient, the value is recomputed from the cell's BasePrice using the
            // model's RoundingStep, and line.Value is ignored. Without one, line.Value is taken as
            // typed.
            if (line.Coefficient != null)
            {
                var coefficientProblem = InternalPriceGenerator.ValidateCoefficient(line.Coefficient.Value);
                if (coefficientProblem != null)
                { errors.Add($"{InternalPriceFrame.Describe(InternalPriceTierKey.Of(cell), cell.RouteName)}: {coefficientProblem}"); continue; }
                value = InternalPriceGenerator.Apply(cell.BasePrice, line.Coefficient.Value, cell.PriceType, model.RoundingStep);
            }
            else value = line.Value;
            // Each cell error is prefixed with the tier and route description, so the user can
            // find the failing cell in the grid.
            var valueProblem = InternalPriceGenerator.ValidateValue(value);
            if (valueProblem != null)
            { errors.Add($"{InternalPriceFrame.Describe(InternalPriceTierKey.Of(cell), cell.RouteName)}: {valueProblem}"); continue; }
            // A cell with the same value, coefficient and override flag is left out of touched, so
            // it is neither re-stamped nor saved.
            if (cell.Value == value && cell.Coefficient == line.Coefficient && cell.IsOverridden == line.IsOverridden) continue;
            cell.Value = value;
            cell.Coefficient = line.Coefficient;
            cell.IsOverridden = line.IsOverridden;
            touched.Add(cell);
        }
        // Cells may already be changed in memory at this point, but returning here saves nothing.
        if (errors.Count > 0) return InternalPriceResult<InternalPriceVersionItem>.Fail(errors[0], errors);

        var now = _clock();
        version.VersionCode = code;
        version.Name = model.Name.Trim();
        version.Note = string.IsNullOrWhiteSpace(model.Note) ? null : model.Note.Trim();
        version.EffectiveFrom = model.EffectiveFrom.Date;
        version.EffectiveTo = model.EffectiveTo?.Date;
        version.ScopeType = model.ScopeType;
        version.RoundingStep = model.RoundingStep;
        // Sửa tay qua "Giá nhập" không có hệ số → chuyển bản này sang nhập tay.
        if (touched.Any(c => c.Coefficient == null))
            version.GenerationMode = InternalPriceGenerationMode.Manual;
        // The header is stamped with the same now value as the touched cells below.
        Stamp(version, actor, now, false);

        // The header update, scope replacement and changed cells commit together; a failure rolls
        // all of them back.
        using var tx = _versionRepo.BeginTransaction();
        try
        {
            await _versionRepo.UpdateAsync(version);
            await ReplaceScopesAsync(version.Id, model.ScopeType, model.AgencyIds, actor, now);
            foreach (var c in touched) Stamp(c, actor, now, false);
            // The cell update is skipped when no cell changed.
            if (touched.Count > 0) await _cellRepo.UpdateAsync(touched);
            await tx.CommitAsync();
        }
        catch (Exception ex)
        {
            await tx.RollbackAsync();
            _logger.LogError(ex, "Sửa nháp bảng giá nội bộ {Id} lỗi", id);
            return new InternalPriceResult<InternalPriceVersionItem> { Result = Lada.Framework.DTO.Result.Error, Message = "Lỗi hệ thống khi lưu nháp." };
        }

        // The message reports the changed-cell count; for example, three touched cells give "Đã
        // lưu nháp (3 ô thay đổi)."
        var item = await ItemAsync(version);
        return InternalPriceResult<InternalPriceVersionItem>.Ok(item,
            touched.Count > 0 ? $"Đã lưu nháp ({touched.Count} ô thay đổi)." : "Đã lưu nháp.");
    }
}
