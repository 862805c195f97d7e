/*
 * Issues one customer-portal access code for a franchise registration and stores it with a history
 * entry. CreateAsync checks, in order, the caller's create permission, the registration id, a
 * lookup limited to the caller's scope, the owner check, the absence of an active code, and the
 * customer fields. Only then does it generate the code. The record keeps a hash, a protected copy
 * and a prefix of the code. The plain code appears only in the success result. The active-code
 * check runs again inside SaveWithHistoryAsync, so two requests for the same registration at once
 * cannot both insert.
 */
using Soldevel.BackEnd.Infrastructures.DTO.Items.Network;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Network;
using Microsoft.EntityFrameworkCore;
using Lada.Framework.Data.Domains.Network;
using Lada.Framework.Data.Enums;
using Lada.Framework.Data.Repositories;
using Lada.Framework.DTO;
using Lada.Framework.Infrastructures.Helpers;
using Lada.Framework.Infrastructures.Services.Network;

namespace Soldevel.BackEnd.Infrastructures.Services.Network;

/// <summary>Mã truy cập Cổng khách. Một mã / đăng ký nhượng quyền.</summary>
public partial class FranchisePortalAccessCodeService : IFranchisePortalAccessCodeService
{
    public async Task<FranchisePortalAccessCodeCreateResult> CreateAsync(
        FranchisePortalAccessCodeCreateModel model, FranchisePortalActor actor)
    {
        if (model == null) return CreateFailed("Thiếu thông tin mã truy cập.");

        var roles = await _roleResolver.GetRolesAsync(actor.UserId);
        var access = FranchisePortalNavPermissions.ResolveAccess(roles);
        // Without create permission the caller gets a NotFound result with IsNotFound set, not a
        // CreateFailed result.
        if (!access.CanCreate) return new FranchisePortalAccessCodeCreateResult { Result = Result.NotFound, IsNotFound = true, Message = NotFoundMessage };

        // Đăng ký là tài nguyên được sở hữu: tra qua phạm vi quyền, không tra thẳng
        // theo id để không mở các đăng ký nằm ngoài phạm vi.
        int? franchiseLeadId = model.FranchiseLeadId;
        // A null, zero or negative registration id is refused before any query runs.
        if (franchiseLeadId == null || franchiseLeadId.Value <= 0)
        {
            return CreateFailed("Mã truy cập phải gắn với một đăng ký nhượng quyền — tạo mã từ màn Đăng ký nhượng quyền.");
        }
        // The query goes through ApplyScope, so a registration outside the caller's scope comes
        // back null and gets the same message as one that does not exist.
        var lead = await FranchiseLeadNavPermissions.ApplyScope(_leadRepository.Query(), roles, actor.UserId)
            .AsNoTracking().FirstOrDefaultAsync(x => x.Id == franchiseLeadId.Value);
        if (lead == null) return CreateFailed(LeadNotFoundMessage);

        // Kiểm tra người phụ trách đăng ký trước khi cấp mã.
        string leadCode = FranchiseLeadOptions.FormatRegistrationCode(lead.Id);
        // CreateOwnerError returns null when the check passes; any other value is the message to
        // return.
        string ownerError = CreateOwnerError(lead.PicId, lead.PicUserName, actor.UserId, leadCode);
        if (ownerError != null) return CreateFailed(ownerError);

        // Một mã / đăng ký: mỗi đăng ký chỉ còn một mã cấp quyền truy cập.
        var live = await LiveCodeOfLeadAsync(lead.Id);
        // This check happens before the save, so most duplicates are refused early; the save
        // repeats it for requests that race.
        if (live != null) return CreateFailed(LiveCodeExistsMessage(leadCode, live));

        // If the model's name is null after TrimToNull, the registration's trimmed FullName is
        // used, then an empty string. The length check below also applies to the fallback, so a
        // registration with no name still fails.
        string customerName = TrimToNull(model.CustomerName) ?? lead.FullName?.Trim() ?? string.Empty;
        // Bắt buộc kể cả khi mặc định lấy từ đăng ký (FullName có thể trống).
        if (customerName.Length < MinNameLength || customerName.Length > MaxNameLength)
        {
            return CreateFailed($"Tên khách cần từ {MinNameLength} đến {MaxNameLength} ký tự.");
        }
        // If the model gives no phone, the registration's stored number is used. It is still
        // checked against PhoneRegex. A null phone is allowed.
        string customerPhone = FranchiseLeadOptions.NormalizePhone(TrimToNull(model.CustomerPhone)) ?? lead.PhoneNumber;
        if (customerPhone != null && !PhoneRegex.IsMatch(customerPhone))
        {
            return CreateFailed("Số điện thoại khách không hợp lệ.");
        }
        string note = TrimToNull(model.Note);
        if (note != null && note.Length > MaxNoteLength)
        {
            return CreateFailed($"Ghi chú tối đa {MaxNoteLength} ký tự.");
        }
        var (provinceCodes, provinceError) = NormalizeProvinceCodes(model.ProvinceCodes);
        if (provinceError != null) return CreateFailed(provinceError);

        // The hasher is checked before a code is generated, so no code is made that could not be
        // hashed.
        if (!_codeHasher.IsConfigured) return CreateFailed(MissingKeyMessage);

        // Sinh mã ngẫu nhiên.
        string code = await NewCodeAsync();
        if (code == null) return CreateFailed("Không sinh được mã truy cập — hãy thử lại.");
        string protectedCode = _secretProtector.Protect(code);
        // If protection did not take effect, creation stops with the missing-key message rather
        // than saving an unprotected value.
        if (!_secretProtector.IsProtected(protectedCode)) return CreateFailed(MissingKeyMessage);

        var now = DateTimeHelper.CurrentTime();
        // ExpiresAt is now plus CodeDaysAsync days; with 30 days, a code created now expires 30
        // days later.
        var accessCode = new FranchisePortalAccessCode
        {
            CodeHash = _codeHasher.Hash(code),
            CodeProtected = protectedCode,
            CodePrefix = FranchisePortalAccessRules.Prefix(code),
            FranchiseLeadId = lead.Id,
            CustomerName = customerName,
            CustomerPhone = customerPhone,
            SaleUserId = actor.UserId,
            SaleUserName = await DisplayNameAsync(actor),
            Status = FranchisePortalAccessCodeStatus.Active,
            ExpiresAt = now.AddDays(await CodeDaysAsync()),
            ProvinceCodes = provinceCodes,
            Note = note
        };
        // Created and updated audit fields share the same timestamp. The history entry's
        // PerformedAt reads that timestamp too.
        accessCode.CreatedTime = accessCode.UpdatedTime = now;
        accessCode.CreatedBy = accessCode.UpdatedBy = actor.UserId;
        accessCode.CreatedByUserName = accessCode.UpdatedByUserName = actor.UserName;

        var detail = new List<string>
        {
            $"Khách: {customerName}",
            $"Đăng ký nhượng quyền: {leadCode}",
            $"Hạn: {FormatTime(accessCode.ExpiresAt)}"
        };
        string refusal = null;
        // The history factory is a lambda, so accessCode.Id is read when the factory runs, not
        // when the lambda is written.
        bool saved = await SaveWithHistoryAsync(async () =>
        {
            // Hai yêu cầu cùng lúc cho cùng đăng ký: giữ kết quả của bên thắng, không tạo thêm mã.
            if (await _repository.Query().AnyAsync(x => x.FranchiseLeadId == lead.Id
                && x.Status == FranchisePortalAccessCodeStatus.Active))
            {
                // The active-code check inside the save sets this message and returns false, so no
                // record is inserted.
                refusal = ChangedMessage;
                return false;
            }

            accessCode.Id = 0;
            await _repository.InsertAsync(accessCode);
            return true;
        }, () => new FranchisePortalAccessHistory
        {
            FranchisePortalAccessCodeId = accessCode.Id,
            Action = FranchisePortalAccessCodeAction.CreateCode,
            DetailJson = CodeHistoryDetail.Build(detail),
            PerformedByUserId = actor.UserId,
            PerformedByUserName = actor.UserName,
            PerformedAt = accessCode.UpdatedTime.Value
        });
        // If the save fails without setting refusal, ChangedMessage is used.
        if (!saved) return CreateFailed(refusal ?? ChangedMessage);
        return new FranchisePortalAccessCodeCreateResult
        {
            Result = Result.Success,
            Id = accessCode.Id,
            Code = code,
            ExpiresAt = accessCode.ExpiresAt
        };
    }

    /// <summary>Tên hiển thị của người tạo mã: họ tên, fallback tài khoản.</summary>
    private async Task<string> DisplayNameAsync(FranchisePortalActor actor)
    {
        var row = await _userRepository.Query()
            .Where(u => u.Id == actor.UserId)
            .Select(u => new { u.FullName, u.UserName })
            .FirstOrDefaultAsync();
        // Returns FullName if it is not blank, otherwise the row's UserName. If no user row
        // exists, it returns the actor's UserName.
        return !string.IsNullOrWhiteSpace(row?.FullName) ? row.FullName : (row?.UserName ?? actor.UserName);
    }
}
