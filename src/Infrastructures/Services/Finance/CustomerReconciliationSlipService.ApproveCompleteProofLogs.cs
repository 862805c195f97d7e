/*
 * Moves customer reconciliation slips through approval and completion, stores their proof images
 * and reads back their action log. Approval and completion load a slip with its details, check its
 * status and type, stamp the acting user and time, then write order tracks or a log entry.
 * Completion routes by slip type. A PayableSlip credits the acting user's personal wallet, and a
 * ReceivableSlip debits it after a balance check. In both, the franchise-debt step (when that
 * service is present), the wallet write and the slip save run inside one database transaction, and
 * the slip's orders are updated afterwards. Proof upload stores up to three images as Media rows
 * and writes their paths onto the slip, and log reading checks the caller's access first.
 */
using Soldevel.BackEnd.Infrastructures.DTO.Items.Crm;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Finance;
using Microsoft.AspNetCore.Http;
using Lada.Framework.Data;
using Lada.Framework.Data.Domains;
using Lada.Framework.Data.Domains.Finance;
using Lada.Framework.Data.Domains.Orders;
using Lada.Framework.Data.Repositories;
using Lada.Framework.Infrastructures.Services;
using Microsoft.EntityFrameworkCore;
using System.Linq;

namespace Soldevel.BackEnd.Infrastructures.Services.Finance
{
    public partial class CustomerReconciliationSlipService : ICustomerReconciliationSlipService
    {

        /// <summary>
        /// Approves a slip that is still Pending; every refusal throws a plain Exception with a
        /// Vietnamese message and leaves the slip unchanged. The order of checks gives Rejected and
        /// Completed slips their own messages. Any other non-Pending status, such as an already
        /// Approved slip, falls to the generic message.
        /// </summary>
        public async System.Threading.Tasks.Task ApproveSlipAsync(int id, Lada.Framework.Infrastructures.CurrentUser currentUser)
        {
            // Details are loaded because their OrderId values decide which orders receive a track
            // once the approval is stored.
            var slip = await this._slipRepository.Query()
                .Include(x => x.Details)
                .FirstOrDefaultAsync(x => x.Id == id);

            if (slip == null)
                throw new System.Exception("Phiếu không tồn tại");

            if (slip.Status == Lada.Framework.Data.Domains.Finance.CustomerReconciliationSlipStatus.RejectedSlip)
                throw new System.Exception("Không thể duyệt phiếu đã bị từ chối");

            if (slip.Status == Lada.Framework.Data.Domains.Finance.CustomerReconciliationSlipStatus.CompletedSlip)
                throw new System.Exception("Không thể duyệt phiếu đã hoàn thành");

            if (slip.Status != Lada.Framework.Data.Domains.Finance.CustomerReconciliationSlipStatus.PendingSlip)
                throw new System.Exception("Trạng thái phiếu không hợp lệ");

            // Validation bắt buộc: Phiếu thu tiền (PayableSlip) phải có ảnh chứng từ trước khi duyệt
            if (slip.Type == Lada.Framework.Data.Domains.Finance.CustomerReconciliationSlipType.PayableSlip
                && string.IsNullOrEmpty(slip.ProofImageUrl))
                throw new System.Exception("Phiếu đối soát âm phải có ảnh chứng từ trước khi duyệt. Vui lòng upload ảnh chứng từ.");

            // oldStatus is always PendingSlip at this point, since every other status was refused
            // above. It is captured before the change only so the log can record the transition.
            var oldStatus = slip.Status;
            slip.Status = Lada.Framework.Data.Domains.Finance.CustomerReconciliationSlipStatus.ApprovedSlip;
            slip.ApprovedBy = currentUser.UserId;
            slip.ApprovedByUsername = currentUser.UserName;
            slip.ApprovedTime = System.DateTimeOffset.Now;

            // The slip is saved before the tracks and the log are written, so if UpdateAsync
            // throws, no order track or log entry exists for an approval that was never stored.
            await this._slipRepository.UpdateAsync(slip);

            // Each detail contributes its OrderId as listed, with no de-duplication, so an order
            // that appears in two details is passed twice.
            var orderIdsApprove = slip.Details.Select(d => d.OrderId).ToList();
            await CreateOrderTracksAsync(orderIdsApprove, slip.Code, 
                $"Phiếu đối soát {slip.Code} đã được duyệt bởi {currentUser.UserName}",
                Lada.Framework.Data.Enums.TrackActionType.ReconciliationSlip_Approve,
                currentUser);

            // The log receives the status names as strings, for example PendingSlip becoming
            // ApprovedSlip.
            await LogAction(id, currentUser, Lada.Framework.Data.Domains.Finance.CustomerReconciliationActionType.ApproveSlip,
                "Duyệt phiếu", oldStatus.ToString(), slip.Status.ToString());
        }

        /// <summary>
        /// Completes a slip and, for PayableSlip and ReceivableSlip, moves money through the acting
        /// user's personal wallet. Rejected and Completed slips are refused first, with their own
        /// messages, before the type-specific status rule runs.
        /// </summary>
        public async System.Threading.Tasks.Task CompleteSlipAsync(Soldevel.BackEnd.Infrastructures.DTO.Models.Finance.CompleteCustomerReconciliationSlipModel model, Lada.Framework.Infrastructures.CurrentUser currentUser)
        {
            var slip = await this._slipRepository.Query()
                .Include(x => x.Details)
                .FirstOrDefaultAsync(x => x.Id == model.Id);

            if (slip == null)
                throw new System.Exception("Phiếu không tồn tại");

            if (slip.Status == Lada.Framework.Data.Domains.Finance.CustomerReconciliationSlipStatus.RejectedSlip)
                throw new System.Exception("Không thể hoàn thành phiếu đã bị từ chối");

            if (slip.Status == Lada.Framework.Data.Domains.Finance.CustomerReconciliationSlipStatus.CompletedSlip)
                throw new System.Exception("Phiếu đã được hoàn thành trước đó");

            // Kiểm tra trạng thái
            ValidateSlipStatusForCompletion(slip);

            // A payout's wallet is made before the slip changes and outside the payment's
            // transaction, so it stays when the payout is refused for a short balance and can be funded.
            if (slip.Type == Lada.Framework.Data.Domains.Finance.CustomerReconciliationSlipType.ReceivableSlip)
                await GetOrCreateWalletAsync(currentUser);

            var oldStatus = slip.Status;
            // The new status exists only in memory here. On the PayableSlip and ReceivableSlip
            // paths it is first saved by the slip update inside the wallet transaction, so a
            // payout refused for a short balance leaves the stored slip in its previous status.
            slip.Status = Lada.Framework.Data.Domains.Finance.CustomerReconciliationSlipStatus.CompletedSlip;
            
            // Update ảnh chứng từ nếu có truyền lên
            if (!string.IsNullOrEmpty(model.ProofImageUrl))
            {
                // A null or empty ProofImageUrl in the model keeps the URL already on the slip,
                // such as one written earlier by UploadProofImagesAsync.
                slip.ProofImageUrl = model.ProofImageUrl;
            }

            slip.CompletedBy = currentUser.UserId;
            slip.CompletedByUsername = currentUser.UserName;
            slip.CompletedTime = System.DateTimeOffset.Now;

            if (slip.Type == Lada.Framework.Data.Domains.Finance.CustomerReconciliationSlipType.PayableSlip)
            {
                // isIncome is true on this path, so the wallet is credited; the order updates run
                // only after the wallet transaction has committed.
                await CompletePayableSlipAsync(slip, model, currentUser);
            }
            else if (slip.Type == Lada.Framework.Data.Domains.Finance.CustomerReconciliationSlipType.ReceivableSlip)
            {
                await CompleteReceivableSlipAsync(slip, model, currentUser);
            }
            else
            {
                await this._slipRepository.UpdateAsync(slip);
            }

            // This log entry is reached only after the wallet step and the order updates have both
            // returned; an exception in either one means no CompleteSlip entry is written.
            await LogAction(model.Id, currentUser, Lada.Framework.Data.Domains.Finance.CustomerReconciliationActionType.CompleteSlip,
                "Xác nhận hoàn thành thanh toán", oldStatus.ToString(), slip.Status.ToString());
        }

        /// <summary>
        /// The message for a refusal depends on type alone. A PayableSlip gets the first message.
        /// Every other type gets the second, including types other than ReceivableSlip, which never
        /// pass.
        /// </summary>
        private void ValidateSlipStatusForCompletion(Lada.Framework.Data.Domains.Finance.CustomerReconciliationSlip slip)
        {
            // Payable slips complete from Pending, without approval, or from Approved. Receivable slips
            // must be Approved first. Any other type or status combination is refused.
            bool canComplete = (slip.Type == Lada.Framework.Data.Domains.Finance.CustomerReconciliationSlipType.PayableSlip && 
                               (slip.Status == Lada.Framework.Data.Domains.Finance.CustomerReconciliationSlipStatus.PendingSlip ||
                                slip.Status == Lada.Framework.Data.Domains.Finance.CustomerReconciliationSlipStatus.ApprovedSlip)) ||
                              (slip.Type == Lada.Framework.Data.Domains.Finance.CustomerReconciliationSlipType.ReceivableSlip && 
                               slip.Status == Lada.Framework.Data.Domains.Finance.CustomerReconciliationSlipStatus.ApprovedSlip);

            if (!canComplete)
            {
                if (slip.Type == Lada.Framework.Data.Domains.Finance.CustomerReconciliationSlipType.PayableSlip)
                    throw new System.Exception("Phiếu thu tiền phải ở trạng thái Chờ duyệt mới có thể hoàn thành");
                else
                    throw new System.Exception("Phiếu chi tiền phải được duyệt trước khi hoàn thành");
            }
        }

        /// <summary>
        /// Looks up the personal wallet of the acting user, not of the customer, and inserts a
        /// zero-balance wallet with status Actice when none exists. A ReceivableSlip completion
        /// calls this twice: once before the transaction in CompleteSlipAsync and again inside
        /// CreateWalletTransactionAsync, where the second call can find the wallet the first one
        /// inserted.
        /// </summary>
        private async System.Threading.Tasks.Task<Lada.Framework.Data.Domains.Finance.Wallets.Wallet> GetOrCreateWalletAsync(Lada.Framework.Infrastructures.CurrentUser currentUser)
        {
            var wallet = await _walletRepository.Query()
                .FirstOrDefaultAsync(w => w.UserId == currentUser.UserId && w.WalletType == Lada.Framework.Data.Enums.WalletType.PersonalWallet);

            if (wallet == null)
            {
                wallet = new Lada.Framework.Data.Domains.Finance.Wallets.Wallet
                {
                    UserId = currentUser.UserId,
                    Balance = 0,
                    WalletType = Lada.Framework.Data.Enums.WalletType.PersonalWallet,
                    WalletStatus = Lada.Framework.Data.Enums.WalletStatus.Actice
                };

                // UpdateCommonInt's return value replaces the local, so the object passed to
                // InsertAsync is the one it returns.
                wallet = wallet.UpdateCommonInt(currentUser.UserId, currentUser.UserName);
                await _walletRepository.InsertAsync(wallet);
            }

            return wallet;
        }

        /// <summary>
        /// Writes one wallet movement for a completed slip under a transaction opened on the wallet
        /// repository. When isIncome is true it adds FinalAmount to the balance; when false it
        /// first checks the balance, then subtracts. The franchise-debt step, the Transaction row,
        /// the wallet balance and the slip save all run between BeginTransaction and CommitAsync,
        /// and any exception in them leads to RollbackAsync.
        /// </summary>
        private async System.Threading.Tasks.Task CreateWalletTransactionAsync(
            Lada.Framework.Data.Domains.Finance.CustomerReconciliationSlip slip,
            Soldevel.BackEnd.Infrastructures.DTO.Models.Finance.CompleteCustomerReconciliationSlipModel model,
            Lada.Framework.Infrastructures.CurrentUser currentUser,
            bool isIncome)
        {
            // The using declaration disposes the transaction on every exit, whether after the
            // commit or after the rollback in the catch.
            using var dbtransaction = _walletRepository.BeginTransaction();

            try
            {
                // Phí chuyển hoàn từ bảng chọn đối soát: PHM (+/−) theo công nợ franchise
                if (this._franchiseDebts != null)
                {
                    // Each detail supplies an (OrderId, NetAmount) pair. dbtransaction is handed
                    // in, so this step runs before the balance check but still inside the block
                    // whose failure triggers the rollback.
                    var orderNets = slip.Details.Select(d => (d.OrderId, d.NetAmount)).ToList();
                    await this._franchiseDebts.ApplySlipCompletedAsync(
                        slip.Id, orderNets, dbtransaction, currentUser.UserId, currentUser.UserName ?? string.Empty);
                }

                var wallet = await GetOrCreateWalletAsync(currentUser);

                // Nếu là chi tiền, kiểm tra số dư
                if (!isIncome && wallet.Balance < slip.FinalAmount)
                {
                    // Worked example: a balance of 500,000 and a FinalAmount of 800,000 on a
                    // ReceivableSlip throw here. The catch rolls back and rethrows this message
                    // behind its own prefix. An equal balance passes, because the test is strictly
                    // less-than.
                    throw new System.Exception($"Số dư ví không đủ. Số dư hiện tại: {wallet.Balance:N0} VNĐ, cần: {slip.FinalAmount:N0} VNĐ");
                }

                // FromUserId is the customer for income and the acting user for an expense. The
                // whole FinalAmount is recorded as TransferAmount, with CashAmount 0.
                var transaction = new Lada.Framework.Data.Domains.Finance.Wallets.Transaction
                {
                    Description = isIncome ? $"Nhận tiền đối soát từ phiếu {slip.Code}" : $"Chuyển tiền đối soát {slip.Code} cho khách hàng",
                    WalletId = wallet.Id,
                    Amount = slip.FinalAmount,
                    CashAmount = 0,
                    TransferAmount = slip.FinalAmount,
                    Note = model.Note,
                    FromUserId = isIncome ? slip.CustomerId : currentUser.UserId,
                    TransactionType = isIncome ? Lada.Framework.Data.Enums.TransactionType.ReceivedReconciliation : Lada.Framework.Data.Enums.TransactionType.CashTransfer,
                    TransactionDate = System.DateTimeOffset.Now,
                    TransactionDirection = isIncome ? Lada.Framework.Data.Enums.TransactionDirection.Income : Lada.Framework.Data.Enums.TransactionDirection.Expense
                };

                transaction = transaction.UpdateCommonGuid(currentUser.UserId, currentUser.UserName);

                // Update balance
                if (isIncome)
                {
                    // Worked example: a balance of 500,000 plus a FinalAmount of 200,000 becomes
                    // 700,000, which BalanceAfterTransaction then records.
                    wallet.Balance += slip.FinalAmount;
                }
                else
                {
                    wallet.Balance -= slip.FinalAmount; // Số dư đã được check đủ ở trên nên không âm
                }

                // Set after the balance change, so it holds the value after this movement rather
                // than before it.
                transaction.BalanceAfterTransaction = wallet.Balance;

                // The Transaction row is inserted before its Id is copied onto the slip below.
                await _transactionRepository.InsertAsync(transaction);
                await _walletRepository.UpdateAsync(wallet);

                slip.TransactionId = transaction.Id;
                // This save also persists the Completed status, proof URL and completer fields set
                // in CompleteSlipAsync, so they are stored only if the commit that follows
                // succeeds.
                await this._slipRepository.UpdateAsync(slip);

                await dbtransaction.CommitAsync();
            }
            catch (System.Exception ex)
            {
                await dbtransaction.RollbackAsync();
                // Callers receive a new Exception whose message is the Vietnamese prefix followed
                // by the original message, for example the short-balance text.
                throw new System.Exception($"Lỗi khi tạo giao dịch ví: {ex.Message}");
            }
        }

        /// <summary>
        /// Income path. The wallet credit and slip save commit first, and the orders are updated
        /// outside that transaction. An exception while updating orders therefore leaves the credit
        /// and the completed slip stored.
        /// </summary>
        private async System.Threading.Tasks.Task CompletePayableSlipAsync(
            Lada.Framework.Data.Domains.Finance.CustomerReconciliationSlip slip,
            Soldevel.BackEnd.Infrastructures.DTO.Models.Finance.CompleteCustomerReconciliationSlipModel model,
            Lada.Framework.Infrastructures.CurrentUser currentUser)
        {
            await CreateWalletTransactionAsync(slip, model, currentUser, true);
            await UpdateOrdersForPayableSlipAsync(slip, currentUser);
        }

        /// <summary>
        /// Reloads the slip's orders with OrderFin and changes each one according to PayFeeType.
        /// TransferPayFee records the acting user as fee cashier, sets the fee stage to
        /// ReceivedMoneyFinishPay, updates financial times and adds a track. CodPayFeeReceiver
        /// moves CodStage to COMReceivedCustomerRecord and adds a track. Orders without OrderFin or
        /// with another PayFeeType are left untouched.
        /// </summary>
        private async System.Threading.Tasks.Task UpdateOrdersForPayableSlipAsync(
            Lada.Framework.Data.Domains.Finance.CustomerReconciliationSlip slip,
            Lada.Framework.Infrastructures.CurrentUser currentUser)
        {
            var orderIds = slip.Details.Select(d => d.OrderId).ToList();
            // EF Core turns the Contains over the id list into an IN filter, so an id repeated in
            // the details still yields its order once, and an id with no matching order yields
            // nothing.
            var orders = await this._orderRepository.Query()
                .Include(o => o.OrderFin)
                .Where(o => orderIds.Contains(o.Id))
                .ToListAsync();

            foreach (var order in orders)
            {
                if (order.OrderFin != null)
                {
                    if (order.OrderFin.PayFeeType == Lada.Framework.Data.Enums.OrderFinEnum.PayFeeType.TransferPayFee)
                    {
                        // Delay Phí: Đánh dấu nhận đủ tiền
                        order.OrderFin.TransferFeeCashierId = currentUser.UserId;
                        order.OrderFin.TransferFeeCashierUsername = currentUser.UserName;
                        order.OrderFin.TransferFeeStage = Lada.Framework.Data.Enums.OrderFinEnum.OrderFeeStage.ReceivedMoneyFinishPay;

                        await this._orderFinRepository.UpdateAsync(order.OrderFin);

                        // Only the fee stage, the actor and the time are supplied; the other stage
                        // arguments are passed as null.
                        var timeTrack = await _orderTimeTrackService.UpdateFinancialTimesAsync(
                            order.Id,
                            null,
                            null,
                            Lada.Framework.Data.Enums.OrderFinEnum.OrderFeeStage.ReceivedMoneyFinishPay,
                            null,
                            null,
                            currentUser.UserId,
                            currentUser.UserName,
                            System.DateTimeOffset.Now);

                        // Any result other than Success throws with that result's message,
                        // stopping the loop so later orders in the list are not processed.
                        if (timeTrack.Result != Lada.Framework.DTO.Result.Success) throw new System.Exception(timeTrack.Message);

                        // Tạo OrderTrack
                        await _orderTrackService.CreateAsync(new Soldevel.BackEnd.Infrastructures.DTO.Models.Orders.OrderTrackModel
                        {
                            OrderId = order.Id,
                            OrderCode = order.Code,
                            Name = $"Đã nhận tiền từ phiếu đối soát {slip.Code}",
                            TrackActionType = Lada.Framework.Data.Enums.TrackActionType.OrderFeeDebtPaid,
                            OrderTrackType = Lada.Framework.Data.Enums.OrderTrackType.OtherTrack,
                            CreatedBy = currentUser.UserId,
                            CreatedByUserName = currentUser.UserName,
                            PhoneContact = ""
                        });
                    }
                    else if (order.OrderFin.PayFeeType == Lada.Framework.Data.Enums.OrderFinEnum.PayFeeType.CodPayFeeReceiver)
                    {
                        // COD: Đánh dấu COM / ReceivedCustomer -> Thành COMReceivedCustomerRecord
                        order.OrderFin.CodStage = Lada.Framework.Data.Enums.OrderFinEnum.OrderCodStage.COMReceivedCustomerRecord;
                        
                        // Unlike the transfer-fee branch, this branch updates only the COD stage
                        // and writes no financial time entry before its track.
                        await this._orderFinRepository.UpdateAsync(order.OrderFin);

                        // Tạo OrderTrack
                        await _orderTrackService.CreateAsync(new Soldevel.BackEnd.Infrastructures.DTO.Models.Orders.OrderTrackModel
                        {
                            OrderId = order.Id,
                            OrderCode = order.Code,
                            Name = $"Đã chuyển tiền đối soát {slip.Code} cho khách hàng",
                            TrackActionType = Lada.Framework.Data.Enums.TrackActionType.OrderFeeDebtPaid,
                            OrderTrackType = Lada.Framework.Data.Enums.OrderTrackType.OtherTrack,
                            CreatedBy = currentUser.UserId,
                            CreatedByUserName = currentUser.UserName,
                            PhoneContact = ""
                        });
                    }
                }
            }
        }

        /// <summary>
        /// Payout path. The wallet debit and slip save commit first, then
        /// UpdateOrdersForReceivableSlipAsync processes the slip's orders outside that transaction.
        /// </summary>
        private async System.Threading.Tasks.Task CompleteReceivableSlipAsync(
            Lada.Framework.Data.Domains.Finance.CustomerReconciliationSlip slip,
            Soldevel.BackEnd.Infrastructures.DTO.Models.Finance.CompleteCustomerReconciliationSlipModel model,
            Lada.Framework.Infrastructures.CurrentUser currentUser)
        {
            await CreateWalletTransactionAsync(slip, model, currentUser, false);
            await UpdateOrdersForReceivableSlipAsync(slip, currentUser);
        }

        /// <summary>
        /// Stores one to three proof images for a slip that is neither Rejected nor Completed, then
        /// replaces the slip's ProofImageUrl and MediaId with the new set. Every file is validated
        /// before any file is processed, so one invalid file rejects the whole batch before
        /// anything is stored.
        /// </summary>
        public async System.Threading.Tasks.Task UploadProofImagesAsync(int slipId, System.Collections.Generic.List<IFormFile> files, Lada.Framework.Infrastructures.CurrentUser currentUser)
        {
            var slip = await this._slipRepository.Query().FirstOrDefaultAsync(x => x.Id == slipId);
            if (slip == null)
                throw new System.Exception("Phiếu đối soát không tồn tại");

            if (slip.Status == Lada.Framework.Data.Domains.Finance.CustomerReconciliationSlipStatus.RejectedSlip)
                throw new System.Exception("Không thể upload ảnh cho phiếu đã bị từ chối");

            if (slip.Status == Lada.Framework.Data.Domains.Finance.CustomerReconciliationSlipStatus.CompletedSlip)
                throw new System.Exception("Không thể upload ảnh cho phiếu đã hoàn thành");

            // Validate số lượng file
            if (files == null || files.Count == 0)
                throw new System.Exception("Vui lòng chọn ít nhất 1 ảnh chứng từ");

            if (files.Count > 3)
                throw new System.Exception("Chỉ được upload tối đa 3 ảnh chứng từ");

            // Validate từng file
            foreach (var file in files)
            {
                // Validation goes through _unifiedMediaService, and the first failing file's name
                // appears in the thrown message.
                if (!await _unifiedMediaService.ValidateImageAsync(file))
                    throw new System.Exception($"File \"{file.FileName}\" không phải là ảnh hợp lệ");
            }

            // Upload từng file và tạo Media records
            var proofImageUrls = new System.Collections.Generic.List<string>();
            // Stays null until the first file is stored; a successful upload has at least one
            // file, so it is always set by the end of the loop.
            System.Guid? firstMediaId = null;

            for (int i = 0; i < files.Count; i++)
            {
                var file = files[i];
                
                // Xử lý upload file
                var processResult = await _unifiedMediaService.ProcessImageAsync(file, Lada.Framework.Data.Enums.ImageType.AvatarOrLogo);
                // A processing failure throws in the middle of the loop. Media rows already
                // inserted for earlier files remain, and the slip itself is not updated.
                if (processResult.Result != Lada.Framework.DTO.Result.Ok)
                    throw new System.Exception($"Lỗi khi xử lý ảnh \"{file.FileName}\": {processResult.Message}");

                // Tạo Media record
                var media = new Lada.Framework.Data.Domains.Medias.Media
                {
                    Id = System.Guid.NewGuid(),
                    SystemPath = processResult.SystemPath,
                    AltText = $"Chứng từ chuyển khoản {i + 1} - {slip.Code}",
                    Caption = $"Ảnh chứng từ chuyển khoản {i + 1}/{files.Count} cho phiếu đối soát {slip.Code}",
                    DisplayOrder = i + 1,
                    CreatedTime = System.DateTimeOffset.Now,
                    UpdatedTime = System.DateTimeOffset.Now,
                    CreatedBy = currentUser.UserId,
                    CreatedByUserName = currentUser.UserName,
                    UpdatedBy = currentUser.UserId,
                    UpdatedByUserName = currentUser.UserName
                };

                // Each file's Media row is inserted as soon as that file has been processed,
                // before the next file is handled.
                await _mediaRepository.InsertAsync(media);
                proofImageUrls.Add(processResult.SystemPath);

                // Ảnh đầu tiên sẽ được lưu vào MediaId
                if (i == 0)
                    firstMediaId = media.Id;
            }

            // Cập nhật phiếu
            slip.MediaId = firstMediaId; // Lưu ảnh đầu tiên vào MediaId
            // Worked example: two files stored at paths A and B give "A;B". This replaces any URLs
            // the slip held before instead of appending to them, while MediaId points only to the
            // first new Media row.
            slip.ProofImageUrl = string.Join(";", proofImageUrls); // Lưu tất cả URL phân cách bằng ;
            await this._slipRepository.UpdateAsync(slip);

            // Log hoạt động
            await LogAction(slipId, currentUser,
                Lada.Framework.Data.Domains.Finance.CustomerReconciliationActionType.UploadProof,
                $"Upload {files.Count} ảnh chứng từ", "", "");
        }

        /// <summary>
        /// Returns a slip's log entries, newest first, for the given user id after an access check.
        /// Throws when the slip does not exist, or when the user is not the slip's creator and
        /// CoQuyenTruyCapKhachHangAsync returns false.
        /// </summary>
        public async System.Threading.Tasks.Task<System.Collections.Generic.List<Soldevel.BackEnd.Infrastructures.DTO.Items.Finance.CustomerReconciliationLogItem>> GetSlipLogsAsync(int id, int userId)
        {
            // Customer is included because its ManagerId is passed to the access check below.
            var slip = await this._slipRepository.Query()
                .Include(x => x.Customer)
                .FirstOrDefaultAsync(x => x.Id == id);

            if (slip == null)
                throw new System.Exception("Phiếu không tồn tại");

            // The || short-circuits, so the slip's creator is allowed through without calling
            // CoQuyenTruyCapKhachHangAsync at all.
            bool coQuyenTruyCap = slip.CreatedBy == userId || 
                                  await CoQuyenTruyCapKhachHangAsync(slip.Customer.ManagerId, slip.CustomerId, userId);
            if (!coQuyenTruyCap)
                throw new System.Exception("Bạn không có quyền xem phiếu này");

            // The filter and the CreatedTime ordering run in the database query, before the
            // entries are mapped.
            var logs = await this._logRepository.Query()
                .Where(x => x.CustomerReconciliationSlipId == id)
                .OrderByDescending(x => x.CreatedTime)
                .ToListAsync();

            // A null CreatedTime becomes DateTimeOffset.MinValue in the returned item, so the DTO
            // always carries a value.
            return logs.Select(x => new Soldevel.BackEnd.Infrastructures.DTO.Items.Finance.CustomerReconciliationLogItem
            {
                Id = x.Id,
                CustomerReconciliationSlipId = x.CustomerReconciliationSlipId,
                ActorId = x.ActorId,
                ActorUsername = x.ActorUsername,
                ActionType = x.ActionType,
                OldStatus = x.OldStatus,
                NewStatus = x.NewStatus,
                Note = x.Note,
                CreatedTime = x.CreatedTime ?? System.DateTimeOffset.MinValue
            }).ToList();
        }
    }
}
