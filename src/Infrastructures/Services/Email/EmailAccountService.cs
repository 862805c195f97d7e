/*
 * Manages stored email-sending accounts: paged search, reading, creating, updating, soft deleting,
 * picking the default account, and sending a logged test message. The password and secret key go
 * through the secret protector before they are stored, and they are blanked when an account is
 * read back, so an update that sends them blank keeps the stored values. Create, Update and
 * SetAsDefaultAsync call ClearOtherDefaultsAsync before saving their own entity, which un-marks
 * every other non-deleted default account. Most methods report failure through the Result code and
 * Message of the returned object; Search and TestSendAsync have no catch, so their exceptions
 * reach the caller.
 */
using Soldevel.BackEnd.Infrastructures.DTO.Items.Email;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Email;
using Soldevel.BackEnd.Infrastructures.DTO.Profiles;
using Soldevel.BackEnd.Infrastructures.DTO.Results.Email;
using Lada.Framework.Data.Domains.Email;
using Lada.Framework.Data.Enums;
using Lada.Framework.Data.Repositories;
using Lada.Framework.DTO;
using Lada.Framework.DTO.SmartTable;
using Lada.Framework.Infrastructures;
using Lada.Framework.Infrastructures.Helpers;
using Lada.Framework.Infrastructures.Services;
using Microsoft.EntityFrameworkCore;

namespace Soldevel.BackEnd.Infrastructures.Services.Email
{
    public class EmailAccountService : IEmailAccountService
    {
        private readonly IRepository<EmailAccount> _emailAccountRepository;
        private readonly IRepository<EmailLog> _emailLogRepository;
        /// <summary>
        /// Turns a plain password or secret key into the form stored on the entity; Create and
        /// Update call it only for non-blank input.
        /// </summary>
        private readonly ISecretProtector _secretProtector;
        private readonly IEmailDeliveryService _emailDeliveryService;

        public EmailAccountService(IRepository<EmailAccount> emailAccountRepository,
                                   IRepository<EmailLog> emailLogRepository,
                                   ISecretProtector secretProtector,
                                   IEmailDeliveryService emailDeliveryService)
        {
            _emailAccountRepository = emailAccountRepository;
            _emailLogRepository = emailLogRepository;
            _secretProtector = secretProtector;
            _emailDeliveryService = emailDeliveryService;
        }

        public async Task<SmartTableResult<EmailAccountItem>> Search(SmartTableParam param)
        {
            // Soft-deleted rows are excluded here and in every other lookup in this class, so a
            // deleted account behaves as missing.
            var query = _emailAccountRepository.Query().Where(x => !x.IsDeleted);
            if (param.Search.PredicateObject is { })
            {
                if (param.Search.PredicateObject.Keyword != null)
                {
                    string keyword = param.Search.PredicateObject.Keyword;
                    // Trimming and lowercasing both sides makes the match case-insensitive; for
                    // example "  Gmail " becomes "gmail" and matches a Name of "My GMAIL Sender".
                    keyword = keyword.Trim().ToLower();
                    // Host is null-checked because it is optional, while Name and FromEmail are
                    // lowercased directly.
                    query = query.Where(x => x.Name.ToLower().Contains(keyword)
                                        || x.FromEmail.ToLower().Contains(keyword)
                                        || (x.Host != null && x.Host.ToLower().Contains(keyword)));
                }
                if (param.Search.PredicateObject.IsActive != null)
                {
                    // The cast is safe here because the enclosing check has already ruled out
                    // null.
                    bool isActive = (bool)param.Search.PredicateObject.IsActive;
                    query = query.Where(x => x.IsActive == isActive);
                }
            }

            // Any sort the caller sent is replaced, so results always come back in ascending
            // SortOrder.
            param.Sort = new()
            {
                Predicate = "SortOrder",
                Reverse = false,
            };

            return await query.ToSmartTableResultAsync(param, x => x.ToItem());
        }

        public async Task<EmailAccountModel> GetByIdAsync(int id)
        {
            var result = new EmailAccountModel();
            // Ids of zero or below, a missing or deleted account, and any exception all yield an
            // empty model rather than null, so callers cannot tell these cases apart.
            if (id <= 0) return result;

            try
            {
                var emailAccount = await _emailAccountRepository.Query()
                                                                .FirstOrDefaultAsync(x => x.Id == id && !x.IsDeleted);
                if (emailAccount == null) return result;

                result = emailAccount.ToModel();
                // Không cho frontend vô tình nhận lại chuỗi đã mã hóa; để rỗng thì update giữ nguyên.
                result.Password = null;
                result.SecretKey = null;
            }
            catch
            {
                result = new EmailAccountModel();
            }

            return result;
        }

        public async Task<EmailAccountResult> CreateOrUpdateAsync(EmailAccountModel model)
        {
            var result = new EmailAccountResult();
            try
            {
                // A positive Id means edit an existing row; zero or a negative Id creates a new
                // one.
                if (model.Id > 0)
                {
                    result = await Update(model);
                }
                else
                {
                    result = await Create(model);
                }
            }
            catch (Exception ex)
            {
                result.Result = Result.Error;
                result.Message = "Lỗi khi xử lý: " + ex.Message;
            }
            return result;
        }

        private async Task<EmailAccountResult> Create(EmailAccountModel model)
        {
            var result = new EmailAccountResult();
            var currentTime = DateTimeHelper.CurrentTime();
            try
            {
                if (model.IsDefault)
                {
                    // Passing 0 as the excluded id clears every existing default, since the new
                    // entity has no id yet.
                    await ClearOtherDefaultsAsync(0, model.UpdatedBy, model.UpdatedByUserName, currentTime);
                }

                var entity = new EmailAccount
                {
                    Name = model.Name.Trim(),
                    ProviderType = model.ProviderType,
                    Host = model.Host?.Trim(),
                    Port = model.Port,
                    Username = model.Username?.Trim(),
                    Password = string.IsNullOrWhiteSpace(model.Password) ? "" : _secretProtector.Protect(model.Password!),
                    UseSsl = model.UseSsl,
                    Region = model.Region?.Trim(),
                    AccessKey = model.AccessKey?.Trim(),
                    SecretKey = string.IsNullOrWhiteSpace(model.SecretKey) ? "" : _secretProtector.Protect(model.SecretKey!),
                    FromEmail = model.FromEmail.Trim(),
                    FromName = model.FromName?.Trim(),
                    IsDefault = model.IsDefault,
                    SortOrder = model.SortOrder,
                    IsActive = model.IsActive,
                    Description = model.Description?.Trim(),
                    CreatedTime = currentTime,
                    UpdatedTime = currentTime,
                    CreatedBy = model.CreatedBy,
                    CreatedByUserName = model.CreatedByUserName,
                    UpdatedBy = model.UpdatedBy,
                    UpdatedByUserName = model.UpdatedByUserName,
                };

                await _emailAccountRepository.InsertAsync(entity);

                // The id is read from the entity after InsertAsync returns so the caller learns
                // the key of the new row.
                result.Id = entity.Id;
                result.Result = Result.OK;
                result.Message = "Tạo mới tài khoản gửi email thành công";
            }
            catch (Exception ex)
            {
                result.Result = Result.Exception;
                // Unlike the outer handler, this returns the full exception text, including the
                // stack trace, with a Result.Exception code.
                result.Message = ex.ToString();
            }
            return result;
        }

        private async Task<EmailAccountResult> Update(EmailAccountModel model)
        {
            var result = new EmailAccountResult();
            var currentTime = DateTimeHelper.CurrentTime();
            var entity = await _emailAccountRepository.Query().FirstOrDefaultAsync(x => x.Id == model.Id && !x.IsDeleted);
            if (entity == null)
            {
                result.Result = Result.Error;
                result.Message = "Không tìm thấy tài khoản gửi email!";
                return result;
            }

            try
            {
                // Other defaults are cleared only when this account switches from non-default to
                // default; saving IsDefault false on the current default leaves no account marked
                // default.
                if (model.IsDefault && entity.IsDefault == false)
                {
                    await ClearOtherDefaultsAsync(entity.Id, model.UpdatedBy, model.UpdatedByUserName, currentTime);
                }

                entity.Name = model.Name.Trim();
                entity.ProviderType = model.ProviderType;
                entity.Host = model.Host?.Trim();
                entity.Port = model.Port;
                entity.Username = model.Username?.Trim();
                entity.UseSsl = model.UseSsl;
                entity.Region = model.Region?.Trim();
                entity.AccessKey = model.AccessKey?.Trim();
                entity.FromEmail = model.FromEmail.Trim();
                entity.FromName = model.FromName?.Trim();
                entity.IsDefault = model.IsDefault;
                entity.SortOrder = model.SortOrder;
                entity.IsActive = model.IsActive;
                entity.Description = model.Description?.Trim();
                entity.UpdatedTime = currentTime;
                entity.UpdatedBy = model.UpdatedBy;
                entity.UpdatedByUserName = model.UpdatedByUserName;

                // Để rỗng = giữ nguyên giá trị cũ
                if (!string.IsNullOrWhiteSpace(model.Password))
                {
                    entity.Password = _secretProtector.Protect(model.Password!);
                }
                if (!string.IsNullOrWhiteSpace(model.SecretKey))
                {
                    entity.SecretKey = _secretProtector.Protect(model.SecretKey!);
                }

                await _emailAccountRepository.UpdateAsync(entity);

                result.Id = entity.Id;
                result.Result = Result.OK;
                result.Message = "Cập nhật tài khoản gửi email thành công";
            }
            catch (Exception ex)
            {
                result.Result = Result.Exception;
                result.Message = ex.ToString();
            }
            return result;
        }

        public async Task<BaseResult> DeleteAsync(int id)
        {
            var result = new BaseResult();
            try
            {
                var entity = await _emailAccountRepository.Query().FirstOrDefaultAsync(x => x.Id == id && !x.IsDeleted);
                if (entity == null)
                {
                    result.Result = Result.Error;
                    result.Message = "Không tìm thấy tài khoản gửi email";
                    return result;
                }
                // The default account cannot be deleted; another account must be made default
                // first, through SetAsDefaultAsync or an update.
                if (entity.IsDefault)
                {
                    result.Result = Result.Error;
                    result.Message = "Không thể xóa tài khoản gửi email mặc định. Hãy đặt tài khoản khác làm mặc định trước.";
                    return result;
                }

                // Deletion only sets the flag, so the row and its history stay in the table but
                // drop out of every query here.
                entity.IsDeleted = true;
                entity.UpdatedTime = DateTimeHelper.CurrentTime();
                await _emailAccountRepository.UpdateAsync(entity);

                result.Result = Result.OK;
                result.Message = "Xóa tài khoản gửi email thành công";
            }
            catch (Exception ex)
            {
                result.Result = Result.Error;
                result.Message = "Lỗi khi xóa: " + ex.Message;
            }
            return result;
        }

        public async Task<BaseResult> SetAsDefaultAsync(int id, CurrentUser currentUser)
        {
            var result = new BaseResult();
            var currentTime = DateTimeHelper.CurrentTime();
            try
            {
                var entity = await _emailAccountRepository.Query().FirstOrDefaultAsync(x => x.Id == id && !x.IsDeleted);
                if (entity == null)
                {
                    result.Result = Result.Error;
                    result.Message = "Không tìm thấy tài khoản gửi email";
                    return result;
                }

                // Other defaults are cleared before this one is set, and this runs even if the
                // account is already the default.
                await ClearOtherDefaultsAsync(id, currentUser.UserId, currentUser.UserName, currentTime);

                entity.IsDefault = true;
                // A default account is also forced active, so the chosen default is never left
                // inactive.
                entity.IsActive = true;
                entity.UpdatedTime = currentTime;
                entity.UpdatedBy = currentUser.UserId;
                entity.UpdatedByUserName = currentUser.UserName;
                await _emailAccountRepository.UpdateAsync(entity);

                result.Result = Result.OK;
                result.Message = "Đặt làm tài khoản gửi mặc định thành công";
            }
            catch (Exception ex)
            {
                result.Result = Result.Error;
                result.Message = "Lỗi khi đặt mặc định: " + ex.Message;
            }
            return result;
        }

        public async Task<BaseResult> TestSendAsync(int id, string toEmail, CurrentUser currentUser)
        {
            var result = new BaseResult();
            // The recipient is checked before any database access, so a blank address costs no
            // query.
            if (string.IsNullOrWhiteSpace(toEmail))
            {
                result.Result = Result.Error;
                result.Message = "Vui lòng nhập email nhận thử.";
                return result;
            }

            var entity = await _emailAccountRepository.Query().FirstOrDefaultAsync(x => x.Id == id && !x.IsDeleted);
            if (entity == null)
            {
                result.Result = Result.Error;
                result.Message = "Không tìm thấy tài khoản gửi email";
                return result;
            }

            // The time is captured before sending and used as SentAt and the audit times, so it
            // marks when the attempt began, not when it finished.
            var startedAt = DateTimeHelper.CurrentTime();
            var subject = "FENLELIX Express - Email kiểm tra cấu hình";
            var body = "<p>Đây là email kiểm tra cấu hình tài khoản gửi của FENLELIX Express. Nếu bạn nhận được email này, cấu hình đã hoạt động đúng.</p>";

            // The account entity is passed as loaded, with its stored password and secret key;
            // this method does not unprotect them itself.
            var sendResult = await _emailDeliveryService.SendAsync(entity, toEmail.Trim(), subject, body);

            // A log row is written whether the send succeeds or fails; only a failure keeps the
            // error message and gets the Failed status.
            await _emailLogRepository.InsertAsync(new EmailLog
            {
                Id = Guid.NewGuid(),
                EmailAccountId = entity.Id,
                ProviderUsed = string.IsNullOrEmpty(sendResult.ProviderUsed) ? entity.ProviderType.ToString().ToLower() : sendResult.ProviderUsed,
                ToEmail = toEmail.Trim(),
                Subject = subject,
                Purpose = EmailPurpose.TestSend,
                Status = sendResult.Success ? EmailSendStatus.Sent : EmailSendStatus.Failed,
                ErrorMessage = sendResult.Success ? null : sendResult.Message,
                DurationMs = sendResult.DurationMs,
                SentAt = startedAt,
                CreatedTime = startedAt,
                UpdatedTime = startedAt,
                CreatedBy = currentUser.UserId,
                CreatedByUserName = currentUser.UserName,
                UpdatedBy = currentUser.UserId,
                UpdatedByUserName = currentUser.UserName,
            });

            // A failed send is returned as Result.Error with the delivery message appended, not
            // thrown.
            result.Result = sendResult.Success ? Result.OK : Result.Error;
            result.Message = sendResult.Success
                         ? "Đã gửi email thử tới " + toEmail + "."
                         : "Gửi thử thất bại: " + sendResult.Message;
            return result;
        }

        /// <summary>
        /// Un-marks every non-deleted default account except exceptId and stamps it with the given
        /// user and time; an empty match does nothing.
        /// </summary>
        private async Task ClearOtherDefaultsAsync(int exceptId, int userId, string userName, DateTimeOffset currentTime)
        {
            var oldDefaults = await _emailAccountRepository.Query()
                                                           .Where(x => x.IsDefault && x.Id != exceptId && !x.IsDeleted)
                                                           .ToListAsync();
            foreach (var account in oldDefaults)
            {
                account.IsDefault = false;
                account.UpdatedTime = currentTime;
                account.UpdatedBy = userId;
                account.UpdatedByUserName = userName;
                // Each account is saved with its own UpdateAsync call, one per loop pass, before
                // the caller saves its own entity.
                await _emailAccountRepository.UpdateAsync(account);
            }
        }
    }
}
