using Lada.Framework.Data.Domains.BaseEntities;
using Lada.Framework.Data.Domains.Finance.Wallets;
using Lada.Framework.Data.Domains.Medias;
using Lada.Framework.Data.Enums;
using Lada.Framework.Data.Repositories;
using Lada.Framework.DTO;
using Lada.Framework.Infrastructures.Helpers;
using Lada.Framework.Infrastructures.Services;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Finances;
using Microsoft.EntityFrameworkCore;

namespace Soldevel.BackEnd.Infrastructures.Services.Finances
{
    /// <summary>
    /// Moves money between two wallets. It writes a debit and credit pair linked by TransferGroupId
    /// and one proof-image Media row, and updates both balances in a single database transaction.
    /// Concurrency conflicts are retried up to MaxRetryAttempts times.
    /// </summary>
    public class WalletTransferService : IWalletTransferService
    {
        private readonly IRepository<Wallet> _walletRepository;
        private readonly IRepository<Transaction> _transactionRepository;
        private readonly IRepository<Media> _mediaRepository;
        private readonly IUnifiedMediaService _unifiedMediaService;

        // ⭐ Số lần retry tối đa khi gặp concurrency conflict
        private const int MaxRetryAttempts = 3;
        /// <summary>
        /// Base delay in milliseconds, multiplied by the attempt number before each retry.
        /// </summary>
        private const int RetryDelayMs = 100;

        public WalletTransferService(
            IRepository<Wallet> walletRepository,
            IRepository<Transaction> transactionRepository,
            IRepository<Media> mediaRepository,
            IUnifiedMediaService unifiedMediaService)
        {
            _walletRepository = walletRepository;
            _transactionRepository = transactionRepository;
            _mediaRepository = mediaRepository;
            _unifiedMediaService = unifiedMediaService;
        }

        /// <summary>
        /// Thực hiện chuyển tiền giữa 2 ví
        /// </summary>
        public async Task<WalletTransferResult> Transfer(int sourceWalletId, TransferWalletModel model)
        {
            var result = new WalletTransferResult();

            // ✅ BƯỚC 1: Validate input
            var validationResult = ValidateTransferRequest(sourceWalletId, model);
            if (!validationResult.IsValid)
            {
                result.Result = Result.Fail;
                result.Message = validationResult.ErrorMessage;
                return result;
            }

            // ⭐ Tạo hoặc lấy TransferGroupId (Idempotency Key)
            var transferGroupId = model.RequestId ?? Guid.NewGuid();

            // ⭐ Kiểm tra xem giao dịch này đã được thực hiện chưa
            var existingTransaction = await _transactionRepository.Query()
                .AnyAsync(t => t.TransferGroupId == transferGroupId);

            // Any stored Transaction with this TransferGroupId counts as already handled, so a
            // repeated request with the same RequestId is refused before any wallet is touched.
            // Without a RequestId, a new Guid is used, so this check only stops repeats when the
            // caller supplies one.
            if (existingTransaction)
            {
                result.Result = Result.Fail;
                result.Message = "Giao dịch chuyển tiền này đã được thực hiện trước đó";
                return result;
            }

            // ✅ BƯỚC 2: RETRY LOGIC - Thử lại nếu gặp concurrency conflict
            for (int attempt = 1; attempt <= MaxRetryAttempts; attempt++)
            {
                try
                {
                    // Each attempt runs in its own database transaction. A
                    // DbUpdateConcurrencyException here means an attempt was rolled back, and the
                    // next attempt starts over from reading the wallets.
                    return await ExecuteTransferAsync(sourceWalletId, model, transferGroupId);
                }
                catch (DbUpdateConcurrencyException)
                {
                    // Only the last attempt turns a concurrency conflict into a Fail result.
                    // Earlier conflicts fall through to the delay and the next loop pass.
                    if (attempt == MaxRetryAttempts)
                    {
                        result.Result = Result.Fail;
                        result.Message = "Giao dịch bị xung đột do có người khác đang thao tác. Vui lòng thử lại sau.";
                        return result;
                    }

                    // Delay trước khi retry (tăng dần theo số lần thử)
                    await Task.Delay(RetryDelayMs * attempt);
                }
                catch (Exception ex)
                {
                    result.Result = Result.Error;
                    result.Message = $"Lỗi hệ thống: {ex.Message}";
                    return result;
                }
            }

            return result;
        }

        /// <summary>
        /// Thực thi giao dịch chuyển tiền
        /// </summary>
        private async Task<WalletTransferResult> ExecuteTransferAsync(
            int sourceWalletId,
            TransferWalletModel model,
            Guid transferGroupId)
        {
            var result = new WalletTransferResult();
            var currentTime = DateTimeHelper.CurrentTime();

            // ⭐ BƯỚC 3: Bắt đầu Transaction của Database
            using var dbTransaction = _walletRepository.BeginTransaction();

            try
            {
                // Both wallet rows are locked first, in ascending id order (a no-op update held
                // until commit), so a concurrent request with the same id waits here; the
                // TransferGroupId re-check below then sees the transactions the first one
                // committed, and refuses.
                foreach (var lockedWalletId in new[] { sourceWalletId, model.DestinationWalletId }.OrderBy(x => x))
                {
                    await _walletRepository.Query()
                        .Where(w => w.Id == lockedWalletId)
                        .ExecuteUpdateAsync(s => s.SetProperty(w => w.Balance, w => w.Balance));
                }
                var alreadyProcessed = await _transactionRepository.Query()
                    .AnyAsync(t => t.TransferGroupId == transferGroupId);
                if (alreadyProcessed)
                {
                    result.Result = Result.Fail;
                    result.Message = "Giao dịch chuyển tiền này đã được thực hiện trước đó";
                    return result;
                }

                // ✅ BƯỚC 4: Lấy cả 2 ví (ID sắp xếp tăng dần)
                var walletIds = new[] { sourceWalletId, model.DestinationWalletId }.OrderBy(x => x).ToArray();

                var wallets = await _walletRepository.Query()
                    .Include(w => w.User)
                    .Where(w => walletIds.Contains(w.Id))
                    .ToListAsync();

                var sourceWallet = wallets.FirstOrDefault(w => w.Id == sourceWalletId);
                var destWallet = wallets.FirstOrDefault(w => w.Id == model.DestinationWalletId);

                // Validate wallets
                if (sourceWallet == null)
                {
                    result.Result = Result.Fail;
                    result.Message = "Ví nguồn không tồn tại";
                    return result;
                }

                if (destWallet == null)
                {
                    result.Result = Result.Fail;
                    result.Message = "Ví đích không tồn tại";
                    return result;
                }

                // Both wallets must be Active. Otherwise nothing is written, and the image step is
                // not reached.
                if (sourceWallet.WalletStatus != WalletStatus.Active)
                {
                    result.Result = Result.Fail;
                    result.Message = "Ví nguồn không ở trạng thái hoạt động";
                    return result;
                }

                if (destWallet.WalletStatus != WalletStatus.Active)
                {
                    result.Result = Result.Fail;
                    result.Message = "Ví đích không ở trạng thái hoạt động";
                    return result;
                }

                // Balance is compared with the amount read in this attempt. A transfer of exactly
                // the whole balance is allowed and leaves the source at zero.
                if (sourceWallet.Balance < model.Amount)
                {
                    result.Result = Result.Fail;
                    result.Message = $"Số dư ví nguồn không đủ. Số dư hiện tại: {sourceWallet.Balance:N0} VND, cần: {model.Amount:N0} VND";
                    return result;
                }

                // Lấy thông tin người dùng (để hiển thị trong ghi chú)
                model.Note ??= string.Empty;
                // The display name falls back from FullName to UserName to the wallet id. It is
                // used only in descriptions, captions and the result message.
                var sourceUserName = sourceWallet.User?.FullName ?? sourceWallet.User?.UserName ?? $"Ví #{sourceWallet.Id}";
                var destUserName = destWallet.User?.FullName ?? destWallet.User?.UserName ?? $"Ví #{destWallet.Id}";

                // ✅ BƯỚC 5: XỬ LÝ ẢNH CHỨNG TỪ BẰNG UnifiedMediaService
                // Validate ảnh
                var isValidImage = await _unifiedMediaService.ValidateImageAsync(model.ProofImage);
                if (!isValidImage)
                {
                    result.Result = Result.Fail;
                    result.Message = "File tải lên không phải là ảnh hợp lệ";
                    return result;
                }

                // Xử lý và lưu ảnh vào ổ cứng
                var imageResult = await _unifiedMediaService.ProcessImageAsync(
                    model.ProofImage,
                    ImageType.MediaThumbnail
                );

                if (imageResult.Result != Result.Success)
                {
                    result.Result = Result.Fail;
                    result.Message = "Lỗi khi xử lý ảnh: " + imageResult.Message;
                    return result;
                }

                // ⭐ Tạo entity Media từ Unified service result
                var media = new Media
                {
                    Id = Guid.NewGuid(),
                    SystemPath = imageResult.SystemPath, // Path mới từ Unified service
                    AltText = $"Chứng từ chuyển tiền - {transferGroupId}",
                    Caption = $"Ảnh chứng từ chuyển tiền từ {sourceUserName} đến {destUserName}",
                    DisplayOrder = 1,
                    CreatedTime = currentTime,
                    UpdatedTime = currentTime,
                    CreatedBy = model.UpdatedBy,
                    CreatedByUserName = model.UpdatedByUserName,
                    UpdatedBy = model.UpdatedBy,
                    UpdatedByUserName = model.UpdatedByUserName
                };

                // The Media row is inserted first, so both transactions can reference media.Id as
                // their proof image.
                await _mediaRepository.InsertAsync(media);

                // ✅ BƯỚC 6: TẠO CẶP TRANSACTION KẾ TOÁN
                // ⭐ Transaction cho ví nguồn (TRỪ TIỀN)
                var sourceTransaction = new Transaction
                {
                    Id = Guid.NewGuid(),
                    Description = $"Chuyển tiền đến {destUserName}",
                    Note = model.Note,
                    Amount = model.Amount,
                    CashAmount = 0,
                    TransferAmount = model.Amount, // Chuyển khoản 100%
                    WalletId = sourceWallet.Id,
                    RelatedWalletId = destWallet.Id,
                    TransactionType = TransactionType.Adjustment, // ⭐ Điều chỉnh số dư
                    TransactionDirection = TransactionDirection.Down, // ⭐ Thu hồi/Trừ tiền
                    TransactionDate = currentTime,
                    FromUserId = model.UpdatedBy,
                    TransferGroupId = transferGroupId, // ⭐ Liên kết
                    MediaId = media.Id, // ⭐ Ảnh chứng từ
                    CreatedTime = currentTime,
                    UpdatedTime = currentTime,
                    CreatedBy = model.UpdatedBy,
                    CreatedByUserName = model.UpdatedByUserName,
                    UpdatedBy = model.UpdatedBy,
                    UpdatedByUserName = model.UpdatedByUserName,
                    IsDeleted = false
                };

                // ⭐ Transaction cho ví đích (CỘNG TIỀN)
                var destTransaction = new Transaction
                {
                    Id = Guid.NewGuid(),
                    Description = $"Nhận tiền từ {sourceUserName}",
                    Note = model.Note,
                    Amount = model.Amount,
                    CashAmount = 0,
                    TransferAmount = model.Amount, // Chuyển khoản 100%
                    WalletId = destWallet.Id,
                    RelatedWalletId = sourceWallet.Id,
                    TransactionType = TransactionType.Adjustment, // ⭐ Điều chỉnh số dư
                    TransactionDirection = TransactionDirection.Up, // ⭐ Nhận/Cộng tiền
                    TransactionDate = currentTime,
                    FromUserId = model.UpdatedBy,
                    TransferGroupId = transferGroupId, // ⭐ Liên kết
                    MediaId = media.Id, // ⭐ Ảnh chứng từ
                    CreatedTime = currentTime,
                    UpdatedTime = currentTime,
                    CreatedBy = model.UpdatedBy,
                    CreatedByUserName = model.UpdatedByUserName,
                    UpdatedBy = model.UpdatedBy,
                    UpdatedByUserName = model.UpdatedByUserName,
                    IsDeleted = false
                };

                // ✅ BƯỚC 7: CẬP NHẬT SỐ DƯ VÍ (CÓ ROW VERSION CHECK)
                // Cập nhật số dư ví nguồn (TRỪ)
                sourceWallet.Balance -= model.Amount;
                sourceWallet.UpdatedTime = currentTime;
                sourceWallet.UpdatedBy = model.UpdatedBy;
                sourceWallet.UpdatedByUserName = model.UpdatedByUserName;

                // Cập nhật số dư ví đích (CỘNG)
                destWallet.Balance += model.Amount;
                destWallet.UpdatedTime = currentTime;
                destWallet.UpdatedBy = model.UpdatedBy;
                destWallet.UpdatedByUserName = model.UpdatedByUserName;

                // ✅ Cập nhật BalanceAfterTransaction cho cả 2 transaction
                sourceTransaction.BalanceAfterTransaction = sourceWallet.Balance;
                destTransaction.BalanceAfterTransaction = destWallet.Balance;

                // ⭐ Lưu tất cả trong một lần (EF Core sẽ check RowVersion)
                await _transactionRepository.InsertAsync(sourceTransaction);
                await _transactionRepository.InsertAsync(destTransaction);
                await _walletRepository.UpdateAsync(sourceWallet);
                await _walletRepository.UpdateAsync(destWallet);

                // ✅ BƯỚC 8: COMMIT TRANSACTION
                await dbTransaction.CommitAsync();

                // ✅ Kết quả thành công
                result.Result = Result.Success;
                result.Message = $"Chuyển tiền thành công {model.Amount:N0} VND từ {sourceUserName} đến {destUserName}";
                result.TransferGroupId = transferGroupId;
                result.SourceTransactionId = sourceTransaction.Id;
                result.DestTransactionId = destTransaction.Id;
                result.SourceWalletNewBalance = sourceWallet.Balance;
                result.DestWalletNewBalance = destWallet.Balance;

                return result;
            }
            catch (DbUpdateConcurrencyException)
            {
                // Lỗi do người khác update ví trong lúc chúng ta đang xử lý
                await dbTransaction.RollbackAsync();
                // Rethrowing after rollback lets Transfer count this attempt and call
                // ExecuteTransferAsync again. The next call re-reads both wallets, so the balance
                // check and the new balances use fresh values.
                throw; // Re-throw để retry logic bên ngoài xử lý
            }
            catch (Exception ex)
            {
                // Rollback nếu có lỗi bất kỳ
                await dbTransaction.RollbackAsync();

                result.Result = Result.Error;
                result.Message = $"Lỗi khi thực hiện chuyển tiền: {ex.Message}";
                return result;
            }
        }

        /// <summary>
        /// Validate input cho giao dịch chuyển tiền
        /// </summary>
        private ValidationResult ValidateTransferRequest(int sourceWalletId, TransferWalletModel model)
        {
            if (sourceWalletId <= 0)
            {
                return ValidationResult.Fail("ID ví nguồn không hợp lệ");
            }

            if (model.DestinationWalletId <= 0)
            {
                return ValidationResult.Fail("ID ví đích không hợp lệ");
            }

            // Source and destination must differ. Otherwise one wallet would get both a debit and
            // a credit for the same transfer.
            if (sourceWalletId == model.DestinationWalletId)
            {
                return ValidationResult.Fail("Ví nguồn và ví đích không được trùng nhau");
            }

            // Zero and negative amounts are refused, so the debit always lowers the source and the
            // credit always raises the destination.
            if (model.Amount <= 0)
            {
                return ValidationResult.Fail("Số tiền chuyển phải lớn hơn 0");
            }

            if (model.UpdatedBy <= 0 || string.IsNullOrEmpty(model.UpdatedByUserName))
            {
                return ValidationResult.Fail("Không xác định được người thực hiện giao dịch");
            }

            // ⭐ BẮT BUỘC: Kiểm tra ảnh chứng từ
            if (model.ProofImage == null)
            {
                return ValidationResult.Fail("Vui lòng upload ảnh chứng từ");
            }

            return ValidationResult.Ok();
        }

        /// <summary>
        /// Helper class cho validation
        /// </summary>
        private class ValidationResult
        {
            public bool IsValid { get; set; }
            public string ErrorMessage { get; set; } = string.Empty;

            public static ValidationResult Ok()
            {
                return new ValidationResult { IsValid = true };
            }

            public static ValidationResult Fail(string message)
            {
                return new ValidationResult
                {
                    IsValid = false,
                    ErrorMessage = message
                };
            }
        }
    }

    /// <summary>
    /// Kết quả chuyển tiền
    /// </summary>
    public class WalletTransferResult : BaseResult
    {
        /// <summary>
        /// ID nhóm giao dịch (liên kết 2 transactions)
        /// </summary>
        public Guid? TransferGroupId { get; set; }

        /// <summary>
        /// ID transaction của ví nguồn
        /// </summary>
        public Guid? SourceTransactionId { get; set; }

        /// <summary>
        /// ID transaction của ví đích
        /// </summary>
        public Guid? DestTransactionId { get; set; }

        /// <summary>
        /// Số dư mới của ví nguồn
        /// </summary>
        public decimal? SourceWalletNewBalance { get; set; }

        /// <summary>
        /// Số dư mới của ví đích
        /// </summary>
        public decimal? DestWalletNewBalance { get; set; }
    }
}
