/*
 * Manages fuel cards and the handing of cards to drivers. It offers paged search, lookups, create,
 * update and soft delete through the injected repositories. Each card change also writes a history
 * row. Assigning, moving or revoking a card's responsible user opens or closes handover rows; a
 * driver later confirms an open handover with photos, or returns the card, which closes it and
 * clears the holder. RecalculateDebtAsync rebuilds a card's CurrentDebt from open statements and
 * from unpaid transactions not yet on a statement, and the list and total-debt queries report that
 * stored value.
 */
using Lada.Framework.Data.Domains.Finance;
using Lada.Framework.Data.Enums;
using Lada.Framework.Data.Repositories;
using Lada.Framework.DTO;
using Lada.Framework.DTO.SmartTable;
using Lada.Framework.DTO.Results.Media;
using Lada.Framework.Infrastructures;
using Lada.Framework.Infrastructures.Helpers;
using Lada.Framework.Infrastructures.Services;
using Soldevel.BackEnd.Infrastructures.DTO.Items.FuelCards;
using Soldevel.BackEnd.Infrastructures.DTO.Models.FuelCards;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using Lada.Framework.Data.Domains.Medias;
using Microsoft.AspNetCore.Http;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Soldevel.BackEnd.Infrastructures.Services.FuelCards
{
    /// <summary>
    /// Holds no state except the injected repositories and media service. Each write is a separate
    /// InsertAsync or UpdateAsync call made in sequence, and later steps read values, such as a new
    /// card's Id, that earlier calls filled in.
    /// </summary>
    public class FuelCardService : IFuelCardService
    {
        /// <summary>
        /// Card rows. A delete only sets IsDeleted, so every read here filters on !IsDeleted
        /// itself.
        /// </summary>
        private readonly IRepository<FuelCard> _fuelCardRepository;
        /// <summary>
        /// Written only by LogHistoryAsync and read by GetHistoryAsync.
        /// </summary>
        private readonly IRepository<FuelCardHistory> _fuelCardHistoryRepository;
        /// <summary>
        /// Read only by RecalculateDebtAsync, to sum transactions that are not yet on a statement.
        /// </summary>
        private readonly IRepository<FuelCardTransaction> _transactionRepository;
        /// <summary>
        /// Read only by RecalculateDebtAsync, to sum outstanding amounts on statements that are not
        /// closed.
        /// </summary>
        private readonly IRepository<FuelCardStatement> _statementRepository;
        /// <summary>
        /// Handover rows move from PendingConfirm (assigned) to Confirmed (driver accepted) to
        /// Returned (closed). Only the first two statuses count as open in the queries here.
        /// </summary>
        private readonly IRepository<FuelCardHandover> _handoverRepository;
        /// <summary>
        /// Links between handovers and stored photos, written only by ProcessHandoverMediaAsync.
        /// </summary>
        private readonly IRepository<FuelCardHandoverMedia> _handoverMediaRepository;
        private readonly IRepository<Media> _mediaRepository;
        /// <summary>
        /// Turns an uploaded file into a stored image and returns its SystemPath, which is then
        /// saved on a Media row.
        /// </summary>
        private readonly IUnifiedMediaService _unifiedMediaService;

        public FuelCardService(
            IRepository<FuelCard> fuelCardRepository,
            IRepository<FuelCardHistory> fuelCardHistoryRepository,
            IRepository<FuelCardTransaction> transactionRepository,
            IRepository<FuelCardStatement> statementRepository,
            IRepository<FuelCardHandover> handoverRepository,
            IRepository<FuelCardHandoverMedia> handoverMediaRepository,
            IRepository<Media> mediaRepository,
            IUnifiedMediaService unifiedMediaService)
        {
            _fuelCardRepository = fuelCardRepository;
            _fuelCardHistoryRepository = fuelCardHistoryRepository;
            _transactionRepository = transactionRepository;
            _statementRepository = statementRepository;
            _handoverRepository = handoverRepository;
            _handoverMediaRepository = handoverMediaRepository;
            _mediaRepository = mediaRepository;
            _unifiedMediaService = unifiedMediaService;
        }

        /// <summary>
        /// Returns one page of non-deleted cards together with the count of all matches. The steps
        /// run in a fixed order: filter, count, sort, then page. This order is what makes
        /// TotalRecord cover every match and not just the current page.
        /// </summary>
        public async Task<SmartTableResult<FuelCardItem>> Search(SmartTableParam param)
        {
            // A null param becomes a default object, so the Search and Sort checks below can run
            // without null errors.
            param ??= new SmartTableParam();

            // ResponsibleUser is included so the projection can read UserName; soft-deleted cards
            // are dropped before anything else.
            var query = _fuelCardRepository.Query()
                .Include(x => x.ResponsibleUser)
                .Where(x => !x.IsDeleted);

            // Filter
            if (param.Search?.PredicateObject != null)
            {
                // The keyword is cast to a string, trimmed and lowercased, so " Abc " becomes
                // "abc". A null keyword, or one made only of spaces, ends up null or empty, and
                // the text filter is then skipped.
                string keyword = ((string)param.Search.PredicateObject.Keyword)?.Trim().ToLower();
                if (!string.IsNullOrEmpty(keyword))
                {
                    // Does a case-insensitive substring match on card number, cardholder or bank.
                    // The null guards stop ToLower from running on missing values, and a match on
                    // any one of the three fields keeps the card.
                    query = query.Where(x => 
                        (x.CardNumber != null && x.CardNumber.ToLower().Contains(keyword)) ||
                        (x.CardholderName != null && x.CardholderName.ToLower().Contains(keyword)) ||
                        (x.BankName != null && x.BankName.ToLower().Contains(keyword))
                    );
                }
            }

            // The count is taken after filtering but before Skip/Take, so it is the full number of
            // matches used for NumberOfPages.
            int total = await query.CountAsync();

            // Sorting
            if (!string.IsNullOrWhiteSpace(param.Sort?.Predicate))
            {
                // The predicate is lowercased, so "CardNumber" and "cardnumber" both sort by card
                // number. Any other name falls back to newest-created first, the same as when no
                // sort is given.
                switch (param.Sort.Predicate.ToLower())
                {
                    case "cardnumber":
                        query = param.Sort.Reverse ? query.OrderByDescending(x => x.CardNumber) : query.OrderBy(x => x.CardNumber);
                        break;
                    case "status":
                        query = param.Sort.Reverse ? query.OrderByDescending(x => x.Status) : query.OrderBy(x => x.Status);
                        break;
                    case "currentdebt":
                        query = param.Sort.Reverse ? query.OrderByDescending(x => x.CurrentDebt) : query.OrderBy(x => x.CurrentDebt);
                        break;
                    default:
                        query = query.OrderByDescending(x => x.CreatedTime);
                        break;
                }
            }
            else
            {
                query = query.OrderByDescending(x => x.CreatedTime);
            }

            // Paging is applied after ordering, so Start and PageSize slice a consistently sorted
            // list. The projection runs in the query, and ResponsibleUserName is null when the
            // card has no holder.
            var items = await query
                .Skip(param.Pagination.Start)
                .Take(param.Pagination.PageSize)
                .Select(x => new FuelCardItem
                {
                    Id = x.Id,
                    CardNumber = x.CardNumber,
                    CardholderName = x.CardholderName,
                    BankName = x.BankName,
                    CardType = x.CardType,
                    ResponsibleUserId = x.ResponsibleUserId,
                    ResponsibleUserName = x.ResponsibleUser != null ? x.ResponsibleUser.UserName : null,
                    Status = x.Status,
                    ExpiryDate = x.ExpiryDate,
                    CreditLimit = x.CreditLimit,
                    CurrentDebt = x.CurrentDebt,
                    QrCode = x.QrCode,
                    Notes = x.Notes,
                    CreatedTime = x.CreatedTime,
                    UpdatedTime = x.UpdatedTime
                })
                .ToListAsync();

            // The page count rounds up. For example, 45 matches with PageSize 20 gives 45 / 20.0 =
            // 2.25, which becomes 3; zero matches gives 0.
            return new SmartTableResult<FuelCardItem>()
            {
                Items = items,
                TotalRecord = total,
                NumberOfPages = (int)Math.Ceiling(total / (double)param.Pagination.PageSize)
            };
        }

        /// <summary>
        /// Returns null both for an unknown Id and for a soft-deleted card, so callers cannot tell
        /// these two cases apart.
        /// </summary>
        public async Task<FuelCardItem> GetByIdAsync(int id)
        {
            var entity = await _fuelCardRepository.Query()
                .Include(x => x.ResponsibleUser)
                .FirstOrDefaultAsync(x => x.Id == id && !x.IsDeleted);

            if (entity == null) return null;

            return new FuelCardItem
            {
                Id = entity.Id,
                CardNumber = entity.CardNumber,
                CardholderName = entity.CardholderName,
                BankName = entity.BankName,
                CardType = entity.CardType,
                ResponsibleUserId = entity.ResponsibleUserId,
                ResponsibleUserName = entity.ResponsibleUser?.UserName,
                Status = entity.Status,
                ExpiryDate = entity.ExpiryDate,
                CreditLimit = entity.CreditLimit,
                CurrentDebt = entity.CurrentDebt,
                QrCode = entity.QrCode,
                Notes = entity.Notes,
                CreatedTime = entity.CreatedTime,
                UpdatedTime = entity.UpdatedTime
            };
        }

        /// <summary>
        /// A blank or whitespace code returns null without querying. Otherwise the code must match
        /// exactly, with case and spacing unchanged, and the card must not be deleted.
        /// </summary>
        public async Task<FuelCardItem> GetByQrCodeAsync(string qrCode)
        {
            if (string.IsNullOrWhiteSpace(qrCode)) return null;

            var entity = await _fuelCardRepository.Query()
                .Include(x => x.ResponsibleUser)
                .FirstOrDefaultAsync(x => x.QrCode == qrCode && !x.IsDeleted);

            if (entity == null) return null;

            return new FuelCardItem
            {
                Id = entity.Id,
                CardNumber = entity.CardNumber,
                CardholderName = entity.CardholderName,
                BankName = entity.BankName,
                CardType = entity.CardType,
                ResponsibleUserId = entity.ResponsibleUserId,
                ResponsibleUserName = entity.ResponsibleUser?.UserName,
                Status = entity.Status,
                ExpiryDate = entity.ExpiryDate,
                CreditLimit = entity.CreditLimit,
                CurrentDebt = entity.CurrentDebt,
                Notes = entity.Notes,
                CreatedTime = entity.CreatedTime,
                UpdatedTime = entity.UpdatedTime
            };
        }

        /// <summary>
        /// Validates that the card number is unique, then updates the card when model.Id &gt; 0 or
        /// inserts it otherwise. It also records history and opens or closes handovers as the
        /// holder changes. Result becomes OK only at the end, so early returns and caught
        /// exceptions leave it unset and carry the reason in Message.
        /// </summary>
        public async Task<BaseResult> CreateOrUpdateAsync(FuelCardModel model, CurrentUser currentUser)
        {
            var result = new BaseResult();
            try
            {
                // Kiểm tra trùng số thẻ
                var duplicateCard = await _fuelCardRepository.Query()
                    .FirstOrDefaultAsync(x => x.CardNumber == model.CardNumber && x.Id != model.Id && !x.IsDeleted);

                if (duplicateCard != null)
                {
                    result.Message = "Số thẻ đã tồn tại trong hệ thống";
                    return result;
                }

                // Any positive Id is treated as an edit; 0 or a negative Id creates a new card.
                if (model.Id > 0)
                {
                    // Sửa thẻ hiện tại
                    var entity = await _fuelCardRepository.Query().FirstOrDefaultAsync(x => x.Id == model.Id && !x.IsDeleted);
                    if (entity == null)
                    {
                        result.Message = "Không tìm thấy thẻ xăng dầu";
                        return result;
                    }

                    // The old holder and status are captured before the fields are overwritten, so
                    // the holder and status changes can be detected after saving.
                    int? oldResponsibleUserId = entity.ResponsibleUserId;
                    FuelCardStatus oldStatus = entity.Status;

                    // Cập nhật thông tin
                    entity.CardNumber = model.CardNumber;
                    entity.CardholderName = model.CardholderName;
                    entity.BankName = model.BankName;
                    entity.CardType = model.CardType;
                    entity.ResponsibleUserId = model.ResponsibleUserId;
                    entity.Status = model.Status;
                    entity.ExpiryDate = model.ExpiryDate;
                    entity.CreditLimit = model.CreditLimit;
                    // A supplied QR code is kept unless it is blank or starts with the temporary
                    // prefix. In those cases it is rebuilt as prefix-bank-Id-number, with the bank
                    // name reduced to letters and digits. For example, bank "X-Y Bank", Id 42 and
                    // number 9704 give prefix-XYBank-42-9704.
                    entity.QrCode = (!string.IsNullOrWhiteSpace(model.QrCode) && !model.QrCode.StartsWith("LADA-TEMP-")) 
                                   ? model.QrCode 
                                   : $"LADA-{new string(model.BankName.Where(char.IsLetterOrDigit).ToArray())}-{entity.Id}-{model.CardNumber}";
                    entity.Notes = model.Notes;
                    entity.UpdatedTime = DateTimeOffset.Now;
                    entity.UpdatedBy = currentUser.UserId;
                    entity.UpdatedByUserName = currentUser.UserName;

                    // The card is saved before history and handovers are written, so those rows
                    // refer to data that is already stored.
                    await _fuelCardRepository.UpdateAsync(entity);

                    // Nếu đổi người cầm thẻ -> Lưu History + tự động Khoán Bàn Giao (Admin chuyển/thu hồi)
                    if (oldResponsibleUserId != model.ResponsibleUserId)
                    {
                        // This is the first of three holder changes: none to someone (assign),
                        // someone to none (revoke), and someone to someone else (transfer). An
                        // assignment logs the change and opens a PendingConfirm handover for the
                        // new holder with no previous holder.
                        if (oldResponsibleUserId == null && model.ResponsibleUserId != null)
                        {
                            await LogHistoryAsync(entity, FuelCardActionType.ResponsibleUserChange, oldResponsibleUserId, model.ResponsibleUserId, null, null, currentUser, "Bàn giao thẻ");
                            // Tự động tạo bản ghi handover cho lái xe mới
                            await CreateHandoverAsync(entity.Id, null, model.ResponsibleUserId.Value, currentUser);
                        }
                        else if (oldResponsibleUserId != null && model.ResponsibleUserId == null)
                        {
                            // A revoke is logged as Returned and closes the card's open handover.
                            // No new handover is created because the card now has no holder.
                            await LogHistoryAsync(entity, FuelCardActionType.Returned, oldResponsibleUserId, model.ResponsibleUserId, null, null, currentUser, "Thu hồi thẻ (quản lý)");
                            // Đóng handover cũ khi thu hồi
                            await CloseActiveHandoverAsync(entity.Id, currentUser);
                        }
                        else if (oldResponsibleUserId != null && model.ResponsibleUserId != null)
                        {
                            // A transfer closes the open handover before creating the new one.
                            // CloseActiveHandoverAsync takes the first open handover for the card,
                            // so if the new handover were created first it could close that one
                            // instead of the old one.
                            await LogHistoryAsync(entity, FuelCardActionType.ResponsibleUserChange, oldResponsibleUserId, model.ResponsibleUserId, null, null, currentUser, "Chuyển người phụ trách thẻ");
                            // Đóng handover cũ và tạo mới cho người mới
                            await CloseActiveHandoverAsync(entity.Id, currentUser);
                            await CreateHandoverAsync(entity.Id, oldResponsibleUserId, model.ResponsibleUserId.Value, currentUser);
                        }
                    }

                    // Nếu đổi trạng thái -> Lưu History
                    if (oldStatus != model.Status)
                    {
                        // The history action is chosen from the status pair. A change to Frozen or
                        // Blocked is logged as Frozen; Frozen to Active is logged as Unfrozen;
                        // anything else is Updated. For example, Blocked to Active is Updated,
                        // because only a Frozen old status yields Unfrozen.
                        var actionType = FuelCardActionType.Updated;
                        if (model.Status == FuelCardStatus.Frozen || model.Status == FuelCardStatus.Blocked)
                            actionType = FuelCardActionType.Frozen;
                        if (oldStatus == FuelCardStatus.Frozen && model.Status == FuelCardStatus.Active)
                            actionType = FuelCardActionType.Unfrozen;

                        // Status history rows carry null user ids, so holder and status changes
                        // made in one save are logged as separate rows.
                        await LogHistoryAsync(entity, actionType, null, null, oldStatus, model.Status, currentUser, $"Đổi trạng thái thẻ từ {oldStatus} sang {model.Status}");
                    }

                    result.Message = "Cập nhật thẻ xăng dầu thành công";
                }
                else
                {
                    // Tạo mới
                    var entity = new FuelCard
                    {
                        CardNumber = model.CardNumber,
                        CardholderName = model.CardholderName,
                        BankName = model.BankName,
                        CardType = model.CardType,
                        ResponsibleUserId = model.ResponsibleUserId,
                        Status = model.Status,
                        ExpiryDate = model.ExpiryDate,
                        CreditLimit = model.CreditLimit,
                        CurrentDebt = 0,
                        QrCode = model.QrCode,
                        Notes = model.Notes,
                        CreatedTime = DateTimeOffset.Now,
                        CreatedBy = currentUser.UserId,
                        CreatedByUserName = currentUser.UserName,
                        IsDeleted = false
                    };

                    // The card is inserted first because the generated QR code needs the Id that
                    // the insert assigns.
                    await _fuelCardRepository.InsertAsync(entity);

                    // Tự động sinh mã QR theo Nguyên tắc Chốt 2: LADA-{Bank}-{Id}-{CardNumber}
                    if (string.IsNullOrWhiteSpace(entity.QrCode))
                    {
                        // Keeps only letters and digits of the bank name, so "X-Y Bank" becomes
                        // "XYBank". The result is then joined with the Id and card number.
                        string bankCode = new string(entity.BankName.Where(char.IsLetterOrDigit).ToArray());
                        entity.QrCode = $"LADA-{bankCode}-{entity.Id}-{entity.CardNumber}";
                        // A second update stores the generated code, because it could not be known
                        // before the insert.
                        await _fuelCardRepository.UpdateAsync(entity);
                    }

                    // Ghi nhật ký "Tạo mới"
                    await LogHistoryAsync(entity, FuelCardActionType.Created, null, entity.ResponsibleUserId, null, entity.Status, currentUser, "Khởi tạo thẻ xăng dầu mới");
                    // A handover is opened only when the card is created with a holder. Cards
                    // without a holder get just the Created history row.
                    if (entity.ResponsibleUserId != null)
                    {
                        await CreateHandoverAsync(entity.Id, null, entity.ResponsibleUserId.Value, currentUser);
                    }

                    result.Message = "Tạo thẻ xăng dầu thành công";
                }

                // Reached only when every step above succeeded without returning early.
                result.Result = Result.OK;
            }
            catch (Exception ex)
            {
                // Any exception, including one from the history or handover writes after the card
                // was saved, is turned into an error message instead of being thrown.
                result.Message = "Lỗi: " + ex.Message;
            }

            return result;
        }

        /// <summary>
        /// Soft-deletes a card unless it has transactions. Missing or already deleted cards produce
        /// a not-found message.
        /// </summary>
        public async Task<BaseResult> DeleteAsync(int id, CurrentUser currentUser)
        {
            var result = new BaseResult();
            try
            {
                var entity = await _fuelCardRepository.Query().FirstOrDefaultAsync(x => x.Id == id && !x.IsDeleted);
                if (entity == null)
                {
                    result.Message = "Không tìm thấy thẻ xăng dầu";
                    return result;
                }

                // Check xem thẻ đã có giao dịch chưa
                var hasTransaction = await _fuelCardRepository.Query()
                    .Where(x => x.Id == id)
                    .SelectMany(x => x.FuelCardTransactions)
                    .AnyAsync();

                // Any transaction row linked through the card's navigation blocks deletion,
                // because that query applies no filter on the transactions' own IsDeleted flag.
                if (hasTransaction)
                {
                    result.Message = "Không thể xóa thẻ đã có giao dịch";
                    return result;
                }

                // Soft delete
                entity.IsDeleted = true;
                // Deletion only sets the flag and the audit fields, so history, handover and
                // transaction rows stay in place.
                entity.UpdatedTime = DateTimeOffset.Now;
                entity.UpdatedBy = currentUser.UserId;
                entity.UpdatedByUserName = currentUser.UserName;

                await _fuelCardRepository.UpdateAsync(entity);
                result.Result = Result.OK;
                result.Message = "Xóa thẻ xăng dầu thành công";
            }
            catch (Exception ex)
            {
                result.Message = "Lỗi: " + ex.Message;
            }

            return result;
        }

        /// <summary>
        /// Returns every non-deleted Active card, ordered by card number, with no paging. Frozen,
        /// Blocked or other statuses are excluded.
        /// </summary>
        public async Task<List<FuelCardItem>> GetActiveCardsAsync()
        {
            return await _fuelCardRepository.Query()
                .Include(x => x.ResponsibleUser)
                .Where(x => !x.IsDeleted && x.Status == FuelCardStatus.Active)
                .OrderBy(x => x.CardNumber)
                .Select(x => new FuelCardItem
                {
                    Id = x.Id,
                    CardNumber = x.CardNumber,
                    CardholderName = x.CardholderName,
                    BankName = x.BankName,
                    CardType = x.CardType,
                    ResponsibleUserId = x.ResponsibleUserId,
                    ResponsibleUserName = x.ResponsibleUser != null ? x.ResponsibleUser.UserName : null,
                    Status = x.Status,
                    ExpiryDate = x.ExpiryDate,
                    CreditLimit = x.CreditLimit,
                    CurrentDebt = x.CurrentDebt,
                    Notes = x.Notes,
                    CreatedTime = x.CreatedTime,
                    UpdatedTime = x.UpdatedTime
                })
                .ToListAsync();
        }

        /// <summary>
        /// Returns at most 25 active, non-deleted cards as picker options. A null or empty keyword
        /// returns cards without text filtering.
        /// </summary>
        public async Task<List<FuelCardOptionItem>> SugFuelCard(string keyword)
        {
            var query = _fuelCardRepository.Query()
                .Where(x => !x.IsDeleted && x.Status == FuelCardStatus.Active);

            if (!string.IsNullOrEmpty(keyword))
            {
                // Lowercasing here pairs with the ToLower calls in the predicate, which makes the
                // match case-insensitive.
                keyword = keyword.Trim().ToLower();
                query = query.Where(x =>
                    (!string.IsNullOrEmpty(x.CardNumber) && x.CardNumber.ToLower().Contains(keyword)) ||
                    (!string.IsNullOrEmpty(x.CardholderName) && x.CardholderName.ToLower().Contains(keyword)) ||
                    (!string.IsNullOrEmpty(x.BankName) && x.BankName.ToLower().Contains(keyword)));
            }

            var items = await query
                .Take(25)
                .OrderBy(x => x.CardNumber)
                .Select(x => new FuelCardOptionItem
                {
                    Id = x.Id,
                    CardNumber = x.CardNumber,
                    CardholderName = x.CardholderName,
                    BankName = x.BankName
                })
                .ToListAsync();

            return items;
        }

        /// <summary>
        /// Sums the stored CurrentDebt of all non-deleted cards whatever their status. New cards
        /// start at 0, and the value changes when RecalculateDebtAsync runs.
        /// </summary>
        public async Task<decimal> GetTotalDebtAsync()
        {
            return await _fuelCardRepository.Query()
                .Where(x => !x.IsDeleted)
                .SumAsync(x => x.CurrentDebt);
        }

        /// <summary>
        /// Lists a card's non-deleted history newest first. Users are included only to project
        /// their names, which are null when a user id is null.
        /// </summary>
        public async Task<List<FuelCardHistoryItem>> GetHistoryAsync(int fuelCardId)
        {
            var items = await _fuelCardHistoryRepository.Query()
                .Include(x => x.OldResponsibleUser)
                .Include(x => x.NewResponsibleUser)
                .Where(x => x.FuelCardId == fuelCardId && !x.IsDeleted)
                .OrderByDescending(x => x.CreatedTime)
                .Select(x => new FuelCardHistoryItem
                {
                    Id = x.Id,
                    FuelCardId = x.FuelCardId,
                    ActionType = x.ActionType,
                    OldStatus = x.OldStatus,
                    NewStatus = x.NewStatus,
                    OldResponsibleUserId = x.OldResponsibleUserId,
                    OldResponsibleUserName = x.OldResponsibleUser != null ? x.OldResponsibleUser.UserName : null,
                    NewResponsibleUserId = x.NewResponsibleUserId,
                    NewResponsibleUserName = x.NewResponsibleUser != null ? x.NewResponsibleUser.UserName : null,
                    Notes = x.Notes,
                    CreatedTime = x.CreatedTime,
                    CreatedBy = x.CreatedBy,
                    CreatedByUserName = x.CreatedByUserName
                })
                .ToListAsync();

            return items;
        }

        // ==========================================
        // Helper ghi log nhật ký lịch sử
        // ==========================================
        private async Task LogHistoryAsync(FuelCard entity, FuelCardActionType actionType, int? oldUserId, int? newUserId, FuelCardStatus? oldStatus, FuelCardStatus? newStatus, CurrentUser currentUser, string notes = "")
        {
            // Writes one history row per call. Callers pass null for whichever pair, holder or
            // status, the entry is not about, so a row usually fills only one pair.
            var history = new FuelCardHistory
            {
                FuelCardId = entity.Id,
                ActionType = actionType,
                OldResponsibleUserId = oldUserId,
                NewResponsibleUserId = newUserId,
                OldStatus = oldStatus,
                NewStatus = newStatus,
                Notes = notes,
                CreatedTime = DateTimeOffset.Now,
                CreatedBy = currentUser.UserId,
                CreatedByUserName = currentUser.UserName,
                IsDeleted = false
            };
            await _fuelCardHistoryRepository.InsertAsync(history);
        }

        // ==========================================
        // Tạo handover khi Quản lý gán/chuyển thẻ
        // ==========================================
        private async Task CreateHandoverAsync(int fuelCardId, int? fromUserId, int toUserId, CurrentUser currentUser)
        {
            // Every handover created here starts as Assign and PendingConfirm. It becomes
            // Confirmed only when the receiving driver calls ConfirmReceiveFuelCardAsync.
            // fromUserId is null for a first assignment and holds the previous holder on a
            // transfer.
            var handover = new FuelCardHandover
            {
                FuelCardId = fuelCardId,
                FromUserId = fromUserId,
                ToUserId = toUserId,
                ActionType = FuelCardHandoverAction.Assign,
                Status = FuelCardHandoverStatus.PendingConfirm,
                Notes = $"Quản lý {currentUser.UserName} gán thẻ",
                CreatedTime = DateTimeOffset.Now,
                CreatedBy = currentUser.UserId,
                CreatedByUserName = currentUser.UserName,
                IsDeleted = false
            };
            await _handoverRepository.InsertAsync(handover);
        }

        // ==========================================
        // Đóng handover đang hoạt động (Returned khi thu hồi/đổi người)
        // ==========================================
        private async Task CloseActiveHandoverAsync(int fuelCardId, CurrentUser currentUser)
        {
            // Looks for an open handover on the card, meaning PendingConfirm or Confirmed, whoever
            // it was given to. FirstOrDefault closes one row at most, and when none is open
            // nothing is written.
            var activeHandover = await _handoverRepository.Query()
                .FirstOrDefaultAsync(h => h.FuelCardId == fuelCardId 
                    && !h.IsDeleted 
                    && (h.Status == FuelCardHandoverStatus.PendingConfirm || h.Status == FuelCardHandoverStatus.Confirmed));

            if (activeHandover != null)
            {
                // A closed handover gets Returned and a ReturnedAt time but keeps its original
                // ActionType, unlike a driver return, which sets the Return action.
                activeHandover.Status = FuelCardHandoverStatus.Returned;
                activeHandover.ReturnedAt = DateTimeOffset.Now;
                activeHandover.UpdatedTime = DateTimeOffset.Now;
                activeHandover.UpdatedBy = currentUser.UserId;
                activeHandover.UpdatedByUserName = currentUser.UserName;
                await _handoverRepository.UpdateAsync(activeHandover);
            }
        }

        // ==========================================
        // Lái xe: Lấy thẻ đang sở hữu (bàn giao active)
        // ==========================================
        public async Task<DriverFuelCardItem?> GetMyFuelCardAsync(int userId)
        {
            // Picks the driver's newest open handover. A PendingConfirm one counts too, so a
            // driver sees an assigned card before confirming it, and HandoverStatus in the result
            // shows which state it is in.
            var activeHandover = await _handoverRepository.Query()
                .Include(h => h.FuelCard)
                .Where(h => h.ToUserId == userId 
                    && !h.IsDeleted
                    && (h.Status == FuelCardHandoverStatus.PendingConfirm || h.Status == FuelCardHandoverStatus.Confirmed))
                .OrderByDescending(h => h.CreatedTime)
                .FirstOrDefaultAsync();

            // Returns null when the driver has no open handover, or when the handed-over card is
            // missing or soft-deleted.
            if (activeHandover == null || activeHandover.FuelCard == null || activeHandover.FuelCard.IsDeleted)
                return null;

            var card = activeHandover.FuelCard;
            return new DriverFuelCardItem
            {
                Id = card.Id,
                CardNumber = card.CardNumber,
                CardholderName = card.CardholderName,
                BankName = card.BankName,
                CardType = card.CardType,
                CreditLimit = card.CreditLimit,
                CurrentDebt = card.CurrentDebt,
                Status = card.Status,
                HandoverId = activeHandover.Id,
                HandoverStatus = activeHandover.Status
            };
        }

        // ==========================================
        // Lái xe: Xác nhận nhận thẻ (cụ thể theo handoverId)
        // ==========================================
        public async Task<BaseResult> ConfirmReceiveFuelCardAsync(int handoverId, List<IFormFile>? files, string? notes, CurrentUser currentUser)
        {
            // Lets the assigned driver accept a pending handover. The checks run in order: the
            // handover exists, the caller is its recipient, and it is still PendingConfirm. Only
            // then is the handover updated, photos saved and history logged.
            var result = new BaseResult();
            try
            {
                var handover = await _handoverRepository.Query()
                    .Include(h => h.FuelCard)
                    .FirstOrDefaultAsync(h => h.Id == handoverId && !h.IsDeleted);

                if (handover == null)
                {
                    result.Message = "Không tìm thấy bản ghi bàn giao thẻ";
                    return result;
                }

                // Only the user named as ToUserId can confirm. Anyone else gets a message and no
                // change is made.
                if (handover.ToUserId != currentUser.UserId)
                {
                    result.Message = "Bạn không phải người được gán thẻ này";
                    return result;
                }

                // Handovers that are already Confirmed or Returned are rejected, so a second
                // confirm does nothing.
                if (handover.Status != FuelCardHandoverStatus.PendingConfirm)
                {
                    result.Message = "Thẻ không ở trạng thái chờ xác nhận";
                    return result;
                }

                // Cập nhật handover
                handover.Status = FuelCardHandoverStatus.Confirmed;
                handover.ActionType = FuelCardHandoverAction.Confirm;
                handover.ConfirmedAt = DateTimeOffset.Now;
                // Empty notes keep the existing note, such as the assignment note written by
                // CreateHandoverAsync.
                handover.Notes = string.IsNullOrEmpty(notes) ? handover.Notes : notes;
                handover.UpdatedTime = DateTimeOffset.Now;
                handover.UpdatedBy = currentUser.UserId;
                handover.UpdatedByUserName = currentUser.UserName;

                await _handoverRepository.UpdateAsync(handover);

                // Xử lý upload ảnh nhận thẻ
                if (files != null && files.Count > 0)
                {
                    // Photos are processed after the handover is saved, and a photo that fails is
                    // skipped without failing the confirmation.
                    await ProcessHandoverMediaAsync(handover.Id, files, FuelCardHandoverMediaType.Receive, currentUser);
                }

                // Log history xác nhận nhận thẻ
                if (handover.FuelCard != null)
                {
                    // Logged as a holder change with only the new user set, the confirming driver.
                    // It is written only when the card was loaded with the handover.
                    await LogHistoryAsync(handover.FuelCard,
                        FuelCardActionType.ResponsibleUserChange,
                        null, currentUser.UserId, null, null, currentUser,
                        $"Lái xe {currentUser.UserName} xác nhận nhận thẻ");
                }

                result.Result = Result.OK;
                result.Message = "Xác nhận nhận thẻ thành công";
            }
            catch (Exception ex)
            {
                result.Message = "Lỗi: " + ex.Message;
            }

            return result;
        }

        // ==========================================
        // Lái xe: Trả thẻ
        // ==========================================
        public async Task<BaseResult> ReturnFuelCardAsync(int fuelCardId, List<IFormFile>? files, string? notes, CurrentUser currentUser)
        {
            // Lets the current holder hand a card back. It closes that holder's open handover if
            // there is one, then always clears the card's ResponsibleUserId and logs a Returned
            // entry.
            var result = new BaseResult();
            try
            {
                var card = await _fuelCardRepository.Query().FirstOrDefaultAsync(c => c.Id == fuelCardId && !c.IsDeleted);
                if (card == null)
                {
                    result.Message = "Không tìm thấy thẻ xăng dầu";
                    return result;
                }

                // The caller must be the card's recorded holder. A card with no holder fails this
                // check for everyone.
                if (card.ResponsibleUserId != currentUser.UserId)
                {
                    result.Message = "Bạn không phải người đang giữ thẻ này";
                    return result;
                }

                // Đóng handover đang active
                var handover = await _handoverRepository.Query()
                    .FirstOrDefaultAsync(h => h.FuelCardId == fuelCardId 
                        && h.ToUserId == currentUser.UserId 
                        && !h.IsDeleted 
                        && (h.Status == FuelCardHandoverStatus.PendingConfirm || h.Status == FuelCardHandoverStatus.Confirmed));

                // Photos are attached to the handover, so they are saved only when an open
                // handover for this card and caller is found.
                if (handover != null)
                {
                    handover.Status = FuelCardHandoverStatus.Returned;
                    handover.ActionType = FuelCardHandoverAction.Return;
                    handover.ReturnedAt = DateTimeOffset.Now;
                    handover.Notes = string.IsNullOrEmpty(notes) ? handover.Notes : notes;
                    handover.UpdatedTime = DateTimeOffset.Now;
                    handover.UpdatedBy = currentUser.UserId;
                    handover.UpdatedByUserName = currentUser.UserName;

                    await _handoverRepository.UpdateAsync(handover);

                    // Xử lý upload ảnh trả thẻ
                    if (files != null && files.Count > 0)
                    {
                        await ProcessHandoverMediaAsync(handover.Id, files, FuelCardHandoverMediaType.Return, currentUser);
                    }
                }

                // Bỏ trạng thái responsible
                int? oldUserId = card.ResponsibleUserId;
                // The previous holder was captured before being cleared, so the Returned history
                // entry can record who gave the card back.
                card.ResponsibleUserId = null;
                card.UpdatedTime = DateTimeOffset.Now;
                card.UpdatedBy = currentUser.UserId;
                card.UpdatedByUserName = currentUser.UserName;
                await _fuelCardRepository.UpdateAsync(card);

                await LogHistoryAsync(card, FuelCardActionType.Returned,
                    oldUserId, null, null, null, currentUser,
                    $"Lái xe {currentUser.UserName} trả thẻ");

                result.Result = Result.OK;
                result.Message = "Trả thẻ thành công";
            }
            catch (Exception ex)
            {
                result.Message = "Lỗi: " + ex.Message;
            }

            return result;
        }

        // ==========================================
        // Helper: Xử lý upload media cho handover
        // ==========================================
        private async Task ProcessHandoverMediaAsync(int handoverId, List<IFormFile> files, FuelCardHandoverMediaType mediaType, CurrentUser currentUser)
        {
            // All photos in one call share a single timestamp. Each file is handled inside its own
            // try, so one bad upload does not stop the rest.
            var currentTime = DateTimeHelper.CurrentTime();
            for (int i = 0; i < files.Count; i++)
            {
                try
                {
                    // Files the media service does not report as OK produce no rows and are
                    // skipped silently.
                    var result = await _unifiedMediaService.ProcessImageAsync(files[i], ImageType.ConversationAttachment);
                    if (result.Result == Result.OK)
                    {
                        // The Id is generated here, so the link row below can refer to the media
                        // without reading anything back from the insert.
                        var media = new Media
                        {
                            Id = Guid.NewGuid(),
                            SystemPath = result.SystemPath,
                            AltText = mediaType == FuelCardHandoverMediaType.Receive ? "Ảnh nhận thẻ xăng dầu" : "Ảnh trả thẻ xăng dầu",
                            Caption = mediaType == FuelCardHandoverMediaType.Receive ? "Ảnh nhận thẻ" : "Ảnh trả thẻ",
                            DisplayOrder = i,
                            CreatedTime = currentTime,
                            UpdatedTime = currentTime,
                            CreatedBy = currentUser.UserId,
                            CreatedByUserName = currentUser.UserName,
                            UpdatedBy = currentUser.UserId,
                            UpdatedByUserName = currentUser.UserName,
                        };
                        await _mediaRepository.InsertAsync(media);

                        // Links the photo to the handover and tags it as a receive or return photo
                        // by mediaType.
                        var handoverMedia = new FuelCardHandoverMedia
                        {
                            FuelCardHandoverId = handoverId,
                            MediaId = media.Id,
                            MediaType = mediaType,
                            DisplayOrder = i + 1,
                            CreatedTime = currentTime,
                            UpdatedTime = currentTime,
                            CreatedBy = currentUser.UserId,
                            CreatedByUserName = currentUser.UserName,
                            UpdatedBy = currentUser.UserId,
                            UpdatedByUserName = currentUser.UserName,
                        };
                        await _handoverMediaRepository.InsertAsync(handoverMedia);
                    }
                }
                catch
                {
                    // Skip failed media
                }
            }
        }

        /// <summary>
        /// Rebuilds a card's debt from two sources. The first is the OutstandingAmount of its
        /// non-deleted statements in ReadyToSubmit, Submitted or Returned. The second is the Amount
        /// of its non-deleted transactions that are on no statement and not paid to the bank.
        /// Transactions already on a statement are counted only through that statement's
        /// outstanding amount.
        /// </summary>
        public async Task RecalculateDebtAsync(int fuelCardId)
        {
            // 1. Tính tổng nợ trên các Bản kê chưa chốt (ReadyToSubmit, Submitted, Returned)
            decimal statementDebt = await _statementRepository.Query()
                .Where(x => x.FuelCardId == fuelCardId && !x.IsDeleted &&
                           (x.Status == FuelCardStatementStatus.ReadyToSubmit ||
                            x.Status == FuelCardStatementStatus.Submitted ||
                            x.Status == FuelCardStatementStatus.Returned))
                .SumAsync(x => x.OutstandingAmount);

            // 2. Tính tổng nợ từ Transaction chưa thuộc bảng kê nào và chưa thanh toán
            decimal transactionDebt = await _transactionRepository.Query()
                .Where(x => x.FuelCardId == fuelCardId && !x.IsDeleted && 
                           x.FuelCardStatementId == null && 
                           x.IsPaidToBank == false)
                .SumAsync(x => x.Amount);

            // For example, statements outstanding 300 plus unlinked unpaid transactions of 50
            // gives a CurrentDebt of 350. With no matching rows both sums are 0.
            decimal currentDebt = statementDebt + transactionDebt;

            // The new total is saved only when the card is found; otherwise the method ends
            // without writing anything.
            var card = await _fuelCardRepository.GetByIdAsync(fuelCardId);
            if (card != null)
            {
                card.CurrentDebt = currentDebt;
                await _fuelCardRepository.UpdateAsync(card);
            }
        }
    }
}
