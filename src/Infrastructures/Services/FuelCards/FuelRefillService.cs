/*
 * Records fuel refill tickets for trucks and keeps each truck's odometer chain consistent.
 * CreateOrUpdate picks Create or Update by the model Id. Both paths compute actual liters from
 * amount and unit price, get the previous odometer from ResolvePreviousOdoAsync and derive
 * distance, quota liters and difference through the same formula. They save the ticket and then
 * call RecalculateChainFromAsync, so later tickets of the same truck are re-derived from the new
 * reading. Images go through the unified media service and are stored as Media rows joined by
 * FuelRefillMedia rows. Both paths catch every exception and report failures in the returned
 * BaseResult.
 */
using AutoMapper;
using Lada.Framework.Data.Domains;
using Lada.Framework.Data.Domains.Finance;
using Lada.Framework.Data.Domains.Medias;
using Lada.Framework.Data.Domains.Trucks;
using Lada.Framework.Data.Enums;
using Lada.Framework.Data.Repositories;
using Lada.Framework.DTO;
using Lada.Framework.Infrastructures;
using Lada.Framework.Infrastructures.Helpers;
using Lada.Framework.Infrastructures.Services;
using Soldevel.BackEnd.Infrastructures.DTO.Models.FuelCards;
using Soldevel.BackEnd.Infrastructures.Hubs;
using Soldevel.BackEnd.Infrastructures.Services.Finances;
using Soldevel.BackEnd.Infrastructures.Services.Trucks;
using Microsoft.EntityFrameworkCore;

namespace Soldevel.BackEnd.Infrastructures.Services.FuelCards;

public partial class FuelRefillService:IFuelRefillService
{
    /// <summary>
    /// FuelRefill rows are read, inserted and updated here; Truck, FuelCard and FuelCardTransaction
    /// are read to validate input and to take the fuel quota.
    /// </summary>
    private readonly IRepository<FuelRefill> _fuelRefillRepository;
    private readonly IRepository<Truck> _truckRepository;
    private readonly IRepository<FuelCard> _fuelCardRepository;
    private readonly IRepository<FuelRefillMedia> _fuelRefillMediaRepository;
    private readonly IRepository<Media> _mediaRepository;
    private readonly IRepository<FuelCardTransaction> _transactionRepository;
    private readonly IRepository<TruckActivity> _truckActivityRepository;
    private readonly IUnifiedMediaService _unifiedMediaService;
    private readonly ITruckService _truckService;
    private readonly IExpenseService _expenseService;
    private readonly IAppConfigService _appConfigService;

    /// <summary>
    /// Every dependency arrives through the constructor and is stored unchanged.
    /// </summary>
    public FuelRefillService(
        IRepository<FuelRefill> fuelRefillRepository,
        IRepository<Truck> truckRepository,
        IRepository<FuelCard> fuelCardRepository,
        IRepository<FuelRefillMedia> fuelRefillMediaRepository,
        IRepository<Media> mediaRepository,
        IRepository<FuelCardTransaction> transactionRepository,
        IRepository<TruckActivity> truckActivityRepository,
        IUnifiedMediaService unifiedMediaService,
        ITruckService truckService,
        IExpenseService expenseService,
        IAppConfigService appConfigService)
    {
        _fuelRefillRepository = fuelRefillRepository;
        _truckRepository = truckRepository;
        _fuelCardRepository = fuelCardRepository;
        _fuelRefillMediaRepository = fuelRefillMediaRepository;
        _mediaRepository = mediaRepository;
        _transactionRepository = transactionRepository;
        _truckActivityRepository = truckActivityRepository;
        _unifiedMediaService = unifiedMediaService;
        _truckService = truckService;
        _expenseService = expenseService;
        _appConfigService = appConfigService;
    }

    /// <summary>
    /// Số km tại lần đổ liền trước = max(mốc xe, CurrentOdo của lần đổ trước cùng xe theo thời điểm).
    /// </summary>
    private async Task<int> ResolvePreviousOdoAsync(int truckId, DateTimeOffset refillTime, int excludeRefillId)
    {
        // A missing truck contributes 0, so the result then depends only on earlier refills.
        var truck = await _truckRepository.GetByIdAsync(truckId);
        var truckBaseOdo = truck?.CurrentOdoKm ?? 0;
        // Cancelled and deleted refills never count. A refill at exactly the same time counts as
        // earlier only when its Id is lower than excludeRefillId, or for every such refill when
        // excludeRefillId is 0.
        var query = _fuelRefillRepository.Query()
            .Where(x => x.TruckId == truckId && !x.IsDeleted && x.Status != FuelRefillStatus.Cancelled
                && (x.RefillTime < refillTime || (x.RefillTime == refillTime && (excludeRefillId == 0 || x.Id < excludeRefillId))));
        // Only the single latest earlier refill is needed; ordering by time and then Id matches
        // the tie-break in the filter.
        var lastPrevRefills = await query.OrderByDescending(x => x.RefillTime).ThenByDescending(x => x.Id).Take(1).ToListAsync();
        var prevOdoCandidate = lastPrevRefills.FirstOrDefault()?.CurrentOdo ?? 0;
        // Example: the truck's CurrentOdoKm is 10000 and the latest earlier refill has CurrentOdo
        // 10500, so the result is 10500. With no earlier refill the result is 10000.
        return Math.Max(truckBaseOdo, prevOdoCandidate);
    }

    private static void ApplyOdoDerivedValues(FuelRefill refill, int previousOdo)
    {
        // Example: CurrentOdo 10800 and previousOdo 10500 give km 300.
        var km = refill.CurrentOdo - previousOdo;
        // With 30 per 100 km, 300 km gives 90 quota liters. A zero or negative distance gives no
        // quota at all.
        var quotaLiters = km > 0 ? km * refill.FuelQuotaPer100Km / 100 : 0M;
        refill.PreviousOdo = previousOdo;
        refill.DistanceKm = km;
        refill.QuotaLiters = quotaLiters;
        // With 90 quota liters and 80 actual liters the difference is +10. A positive value means
        // less fuel was used than the quota allows.
        refill.DifferenceLiters = quotaLiters - refill.ActualLiters;
    }

    /// <summary>
    /// Tính lại chuỗi mốc odo + định mức/chênh lệch từ lần đổ tại fromRefillTime trở đi (cùng xe).
    /// Gọi khi tạo/sửa để các lần sau luôn khớp với mốc xe và hiện chênh lệch.
    /// Bỏ qua lần đổ đã khóa chốt lương; bỏ qua lần excludeRefillId (chính nó).
    /// </summary>
    private async Task RecalculateChainFromAsync(int truckId, DateTimeOffset fromRefillTime, CurrentUser currentUser, int? excludeRefillId = null)
    {
        // Loads every live refill of the truck from fromRefillTime on, in the same time-then-Id
        // order that ResolvePreviousOdoAsync uses, so each one follows its true predecessor.
        var chain = await _fuelRefillRepository.Query()
            .Where(x => x.TruckId == truckId && !x.IsDeleted && x.Status != FuelRefillStatus.Cancelled && x.RefillTime >= fromRefillTime)
            .OrderBy(x => x.RefillTime).ThenBy(x => x.Id)
            .ToListAsync();
        // Nothing at or after that time means nothing to re-derive.
        if (!chain.Any()) return;

        var first = chain.First();
        // The starting reading is the predecessor of the first refill in the chain, found with
        // that refill's own Id as the tie-break.
        var runningPrevOdo = await ResolvePreviousOdoAsync(truckId, first.RefillTime, first.Id);

        foreach (var refill in chain)
        {
            // A payroll-locked refill keeps its stored values, but its CurrentOdo still becomes
            // the previous reading for the refill that follows.
            if (refill.IsPayrollLocked)
            {
                runningPrevOdo = refill.CurrentOdo;
                continue;
            }
            // The excluded refill already has its values computed by the caller. It is skipped the
            // same way, and its reading carries forward.
            if (excludeRefillId.HasValue && refill.Id == excludeRefillId.Value)
            {
                runningPrevOdo = refill.CurrentOdo;
                continue;
            }
            // Only the odometer-derived fields change; the quota per 100 km and the actual liters
            // stored on the refill are reused.
            ApplyOdoDerivedValues(refill, runningPrevOdo);
            refill.UpdatedBy = currentUser.UserId;
            refill.UpdatedByUserName = currentUser.UserName;
            refill.UpdatedTime = DateTimeOffset.Now;
            await _fuelRefillRepository.UpdateAsync(refill);
            // Carries this reading forward, so each later refill measures its distance from this
            // one.
            runningPrevOdo = refill.CurrentOdo;
        }
    }

    /// <summary>
    /// Tạo mới hoặc cập nhật phiếu đổ dầu theo theo ID trong model
    /// </summary>
    /// <param name="model">Model chứa thông tin phiếu đổ dầu, Id > 0 để cập nhật, Id == 0 để tạo mới</param>
    /// <param name="currentUser">Người dùng hiện tại</param>
    public async Task<BaseResult> CreateOrUpdate(FuelRefillModel model, CurrentUser currentUser)
    {
        // Id 0 or below creates a new ticket; a positive Id edits an existing one.
        return model.Id > 0
            ? await Update(model, currentUser)
            : await Create(model, currentUser);
    }

    private async Task<BaseResult> Create(FuelRefillModel model, CurrentUser currentUser)
    {
        // The result starts as an error, so every early return below reports failure without
        // setting Result again.
        var result = new BaseResult { Result = Result.Error };

        try
        {
            // Lấy thông tin xe
            var truck = await _truckRepository.Query()
                .FirstOrDefaultAsync(x => x.Id == model.TruckId && !x.IsDeleted);
            // Deleted trucks are rejected the same as missing ones.
            if (truck == null)
            {
                result.Message = "Không tìm thấy xe tải";
                return result;
            }

            // Mặc định GĐX = người tạo; chỉ set DriverId khi chọn GĐX khác.
            var driverId = model.DriverId ?? currentUser.UserId;

            // Validate files
            if (model.Files == null || model.Files.Count == 0)
            {
                // A new ticket needs at least one image.
                result.Message = "Phải upload ít nhất 1 hình ảnh";
                return result;
            }
            // Files[i] is paired with MediaTypes[i], so both lists must be the same length.
            if (model.Files.Count != model.MediaTypes.Count)
            {
                result.Message = "Số lượng hình ảnh và loại hình ảnh không khớp";
                return result;
            }

            // Tính toán các giá trị
            var refillTime = model.RefillTime.ToLocalTime();
            // Id 0 is passed because the new ticket has no Id yet, so every live refill at the
            // same instant counts as earlier.
            var previousOdo = await ResolvePreviousOdoAsync(model.TruckId, refillTime, 0);
            var currentOdo = model.CurrentOdo;
            var distanceKm = currentOdo - previousOdo;
            // Liters are not entered directly; they come from the amount paid divided by the unit
            // price.
            var actualLiters = model.Amount / model.UnitPrice;
            // The quota is copied from the truck at this moment and stored on the ticket.
            var fuelQuota = truck.FuelQuotaPer100Km;
            // Same formula as ApplyOdoDerivedValues, computed inline because the entity does not
            // exist yet.
            var quotaLiters = distanceKm > 0 ? distanceKm * fuelQuota / 100 : 0M;
            var differenceLiters = quotaLiters - actualLiters;

            // Tạo phiếu đổ dầu (chờ duyệt)
            var fuelRefill = new FuelRefill
            {
                TruckId = model.TruckId,
                DriverId = driverId,
                FuelCardId = model.FuelCardId,
                PreviousOdo = previousOdo,
                CurrentOdo = currentOdo,
                DistanceKm = distanceKm,
                Amount = model.Amount,
                UnitPrice = model.UnitPrice,
                ActualLiters = actualLiters,
                FuelQuotaPer100Km = fuelQuota,
                QuotaLiters = quotaLiters,
                DifferenceLiters = differenceLiters,
                PaymentMethod = model.PaymentMethod,
                StationName = model.StationName,
                StationAddress = model.StationAddress,
                RefillTime = refillTime,
                Notes = model.Notes,
                IsDeleted = false,
                Status = FuelRefillStatus.Pending
            };
            // Sets the audit fields on the new ticket, and the returned instance is kept.
            fuelRefill = fuelRefill.UpdateCommonInt(currentUser.UserId, currentUser.UserName);
            await _fuelRefillRepository.InsertAsync(fuelRefill);
            // Tính lại mốc odo/định mức/chênh lệch cho các lần sau (cùng xe) nếu chèn vào giữa chuỗi.
            await RecalculateChainFromAsync(model.TruckId, refillTime, currentUser, excludeRefillId: fuelRefill.Id);

            // Upload hình ảnh và tạo media records
            for (int i = 0; i < model.Files.Count; i++)
            {
                var file = model.Files[i];
                var mediaType = model.MediaTypes[i];

                // Xử lý ảnh
                var uploadResult = await _unifiedMediaService.ProcessImageAsync(file, ImageType.FuelRefill);
                // An image whose processing does not return Ok is skipped, and the ticket is still
                // created.
                if (uploadResult.Result == Result.Ok)
                {
                    // Tạo media record
                    var media = new Media
                    {
                        Id = Guid.NewGuid(),
                        SystemPath = uploadResult.SystemPath,
                        AltText = $"Ảnh đổ dầu - {EnumHelper.GetDescription(mediaType)}",
                        Caption = $"Ảnh đổ dầu - {EnumHelper.GetDescription(mediaType)}",
                        DisplayOrder = i,
                        IsDeleted = false
                    };
                    // Sets the audit fields for a Guid-keyed entity before insert.
                    media = media.UpdateCommonGuid(currentUser.UserId, currentUser.UserName);
                    await _mediaRepository.InsertAsync(media);

                    // Tạo liên kết giữa FuelRefill và Media
                    var fuelRefillMedia = new FuelRefillMedia
                    {
                        FuelRefillId = fuelRefill.Id,
                        MediaId = media.Id,
                        MediaType = mediaType,
                        DisplayOrder = i + 1,
                        IsDeleted = false
                    };
                    fuelRefillMedia = fuelRefillMedia.UpdateCommonInt(currentUser.UserId, currentUser.UserName);
                    // The link row records the media type and carries its own 1-based display
                    // order.
                    await _fuelRefillMediaRepository.InsertAsync(fuelRefillMedia);
                }
            }

            result.Result = Result.Ok;
            // The message reports the difference to two decimals: a value of 0 or more is marked
            // "được hưởng" and a negative one "phải bù".
            result.Message = $"Đã tạo phiếu đổ dầu, chờ duyệt. Chênh lệch: {differenceLiters:F2} lít {(differenceLiters >= 0 ? "(được hưởng)" : "(phải bù)")}";
        }
        catch (Exception ex)
        {
            // Any exception, including one raised after the ticket was inserted, is turned into an
            // error message instead of being rethrown.
            result.Message = $"Lỗi: {ex.Message}";
        }

        return result;
    }

    private async Task<BaseResult> Update(FuelRefillModel model, CurrentUser currentUser)
    {
        // Starts as an error so the early validation returns report failure.
        var result = new BaseResult { Result = Result.Error };

        try
        {
            // Lấy thông tin phiếu đổ dầu
            var fuelRefill = await _fuelRefillRepository.Query()
                .FirstOrDefaultAsync(x => x.Id == model.Id && !x.IsDeleted);
            // Deleted tickets cannot be edited.
            if (fuelRefill == null)
            {
                result.Message = "Không tìm thấy bản ghi đổ dầu";
                return result;
            }

            // Chỉ giữ thẻ khi thanh toán bằng thẻ dầu; tiền mặt thì không ghi thẻ vào phiếu.
            var fuelCardId = model.PaymentMethod == FuelRefillPaymentMethod.FuelCard ? model.FuelCardId : null;

            // Phiếu đã đối soát vào giao dịch thẻ dầu: không được làm thông tin thẻ mất hút
            // (bảng kê tiền ăn sẽ quay lại tính tiền mặt trong khi dòng phiếu vẫn còn trên giao dịch thẻ).
            if (fuelRefill.FuelCardTransactionId != null)
            {
                // Yields null when the linked transaction is missing or deleted, and then the card
                // restrictions below do not apply.
                var reconciledCardId = await _transactionRepository.Query()
                    .Where(x => x.Id == fuelRefill.FuelCardTransactionId.Value && !x.IsDeleted)
                    .Select(x => (int?)x.FuelCardId)
                    .FirstOrDefaultAsync();
                if (reconciledCardId != null)
                {
                    // A reconciled ticket must stay a fuel-card payment.
                    if (model.PaymentMethod != FuelRefillPaymentMethod.FuelCard)
                    {
                        result.Message = "Phiếu đã đối soát với giao dịch thẻ dầu nên không đổi sang tiền mặt được. Gỡ giao dịch trước (bỏ duyệt nếu phiếu đã duyệt) rồi sửa lại.";
                        return result;
                    }
                    // A null card from the model passes this check and is replaced below by the
                    // reconciled card.
                    if (fuelCardId != null && fuelCardId != reconciledCardId.Value)
                    {
                        result.Message = "Phiếu đã đối soát với giao dịch của thẻ dầu khác nên không đổi thẻ được. Gỡ giao dịch trước (bỏ duyệt nếu phiếu đã duyệt) rồi chọn lại thẻ.";
                        return result;
                    }
                    // Example: a ticket reconciled with card 5 and submitted with no card ends up
                    // with card 5.
                    fuelCardId = reconciledCardId; // giữ nguyên thẻ đang đối soát
                }
            }

            // EF tracking: set fields lên entity chốt ở đầu và gọi UpdateAsync ở cuối — KHÔNG query lại lần 2 (sẽ overwrite field chưa save).
            var truck = await _truckRepository.GetByIdAsync(model.TruckId);
            // The truck is looked up by model.TruckId, which may differ from the ticket's current
            // truck.
            if (truck == null)
            {
                result.Message = "Không tìm thấy xe tải";
                return result;
            }

            // Lấy thông tin thẻ xăng dầu nếu có
            if (fuelCardId != null)
            {
                // Only the card's existence is checked here.
                var fuelCard = await _fuelCardRepository.GetByIdAsync(fuelCardId.Value);
                if (fuelCard == null)
                {
                    result.Message = "Không tìm thấy thẻ xăng dầu";
                    return result;
                }
            }

            // Validate files
            if (model.Files != null && model.Files.Count > 0 && model.Files.Count != model.MediaTypes.Count)
            {
                // Files are optional on update, and the count is compared only when some are sent.
                result.Message = "Số lượng hình ảnh và loại hình ảnh không khớp";
                return result;
            }

            // Kiểm tra xem phiếu đổ dầu đã được chốt vào kỳ lương chưa
            if (fuelRefill.IsPayrollLocked)
            {
                // This check runs after the card and file checks, so a locked ticket can still get
                // one of those messages first.
                result.Message = "Phiếu đã được chốt vào kỳ lương, không thể chỉnh sửa";
                return result;
            }

            // Chọn GĐX được phép, nếu không thì lấy người dùng hiện tại
            var driverId = model.DriverId ?? currentUser.UserId;

            // Tính toán các giá trị
            var refillTime = model.RefillTime.ToLocalTime();
            // Captured before RefillTime is overwritten; later used to set the recalculation start
            // and to repair the old truck's chain.
            var oldRefillTime = fuelRefill.RefillTime; // lưu trước khi override
            var oldTruckId = fuelRefill.TruckId;
            var currentOdo = model.CurrentOdo;
            // Liters and quota are re-derived from the submitted amount and the target truck's
            // current quota.
            var actualLiters = model.Amount / model.UnitPrice;
            var fuelQuota = truck.FuelQuotaPer100Km;

            // Update fields để EF tracking UpdateAsync ở cuối write cả odo/định mức/chênh lệch (re-derive qua ResolvePreviousOdoAsync).
            fuelRefill.TruckId = model.TruckId;
            // Null for a cash payment, or the reconciled card kept from above.
            fuelRefill.FuelCardId = fuelCardId;
            fuelRefill.DriverId = driverId;
            fuelRefill.CurrentOdo = currentOdo;
            fuelRefill.Amount = model.Amount;
            fuelRefill.UnitPrice = model.UnitPrice;
            fuelRefill.ActualLiters = actualLiters;
            fuelRefill.FuelQuotaPer100Km = fuelQuota;
            fuelRefill.StationName = model.StationName;
            fuelRefill.StationAddress = model.StationAddress;
            fuelRefill.RefillTime = refillTime;
            fuelRefill.Notes = model.Notes;

            // Phương thức thanh toán — đổi giữa thẻ/tiền mặt
            fuelRefill.PaymentMethod = model.PaymentMethod;

            // Tính lại odo mốc (dựa trên thời điểm mới) và cập nhật các trường phát sinh.
            var previousOdo = await ResolvePreviousOdoAsync(model.TruckId, refillTime, fuelRefill.Id);
            // The ticket's own Id is passed, so a refill at the same time with a lower Id counts
            // as earlier and the ticket never counts as its own predecessor.
            ApplyOdoDerivedValues(fuelRefill, previousOdo);

            fuelRefill = fuelRefill.UpdateCommonInt(currentUser.UserId, currentUser.UserName);
            // Saves the edited ticket before the chain is recalculated.
            await _fuelRefillRepository.UpdateAsync(fuelRefill);

            // Tính lại mốc odo/định mức/chênh lệch cho các lần sau (cùng xe) — phủ cả lần vừa sửa và phần chèn vào giữa chuỗi.
            var rangeStart = oldRefillTime < refillTime ? oldRefillTime : refillTime; // phủ lần sửa (thời cũ/mới) + các lần giữa
            // Starts from the earlier of the old and new times. Example: moving a ticket from
            // 08:00 to 10:00 recalculates from 08:00, so refills that used to follow it get a new
            // predecessor.
            await RecalculateChainFromAsync(model.TruckId, rangeStart, currentUser);
            // When the ticket moves to another truck, the old truck's chain also lost a link and
            // is rebuilt from the old time.
            if (oldTruckId != model.TruckId)
            {
                // Phiếu chuyển sang xe khác: tính lại chuỗi của xe cũ từ thời điểm cũ.
                await RecalculateChainFromAsync(oldTruckId, oldRefillTime, currentUser);
            }

            // Xử lý hình ảnh
            if (model.ExistingMediaIds != null && model.ExistingMediaIds.Count > 0)
            {
                // Lấy các media items hiện có của phiếu đổ dầu này
                var currentMediaItems = await _fuelRefillMediaRepository.Query()
                    .Where(x => x.FuelRefillId == model.Id && !x.IsDeleted)
                    .OrderBy(x => x.DisplayOrder)
                    .ToListAsync();

                // These are FuelRefillMedia link Ids, and ExistingMediaIds is compared against
                // them.
                var currentMediaIds = currentMediaItems.Select(x => x.Id).ToList();
                var existingMediaIds = model.ExistingMediaIds;

                // Xóa những media không còn trong danh sách
                var mediaIdsToDelete = currentMediaIds.Except(existingMediaIds).ToList();
                // Links absent from ExistingMediaIds are removed; if the list is null or empty
                // this whole block is skipped and images stay as they were.
                if (mediaIdsToDelete.Any())
                {
                    var itemsToDelete = currentMediaItems.Where(x => mediaIdsToDelete.Contains(x.Id)).ToList();
                    foreach (var item in itemsToDelete)
                    {
                        // Only the link is soft-deleted; the Media row and its file remain.
                        item.IsDeleted = true;
                        item.UpdatedBy = currentUser.UserId;
                        item.UpdatedByUserName = currentUser.UserName;
                        item.UpdatedTime = DateTimeOffset.Now;
                        await _fuelRefillMediaRepository.UpdateAsync(item);
                    }
                }

                // Thêm hình ảnh mới (khi ExistingMediaIds[i] == 0)
                if (model.Files != null && model.Files.Count > 0)
                {
                    for (int i = 0; i < model.Files.Count; i++)
                    {
                        // A 0 in ExistingMediaIds marks a slot for a new upload taken from Files
                        // at the same index. Example: [7, 0, 5] with three files uploads only
                        // Files[1].
                        if (i < existingMediaIds.Count && existingMediaIds[i] == 0)
                        {
                            var file = model.Files[i];
                            var mediaType = model.MediaTypes[i];

                            // Xử lý ảnh
                            var uploadResult = await _unifiedMediaService.ProcessImageAsync(file, ImageType.FuelRefill);
                            // A failed upload leaves that slot empty and the update still
                            // succeeds.
                            if (uploadResult.Result == Result.Ok)
                            {
                                // Tạo media record
                                var media = new Media
                                {
                                    Id = Guid.NewGuid(),
                                    SystemPath = uploadResult.SystemPath,
                                    AltText = $"Ảnh đổ dầu - {EnumHelper.GetDescription(mediaType)}",
                                    Caption = $"Ảnh đổ dầu - {EnumHelper.GetDescription(mediaType)}",
                                    DisplayOrder = i,
                                    IsDeleted = false
                                };
                                media = media.UpdateCommonGuid(currentUser.UserId, currentUser.UserName);
                                await _mediaRepository.InsertAsync(media);

                                // Tạo liên kết giữa FuelRefill và Media
                                var fuelRefillMedia = new FuelRefillMedia
                                {
                                    FuelRefillId = fuelRefill.Id,
                                    MediaId = media.Id,
                                    MediaType = mediaType,
                                    DisplayOrder = i + 1,
                                    IsDeleted = false
                                };
                                fuelRefillMedia = fuelRefillMedia.UpdateCommonInt(currentUser.UserId, currentUser.UserName);
                                await _fuelRefillMediaRepository.InsertAsync(fuelRefillMedia);
                            }
                        }
                    }
                }

                // Cập nhật thứ tự hiển thị cho những media còn lại
                for (int i = 0; i < existingMediaIds.Count; i++)
                {
                    var mediaId = existingMediaIds[i];
                    // Positive entries are kept links, and 0 entries were handled by the upload
                    // loop.
                    if (mediaId > 0) // Media cũ (không phải placeholder)
                    {
                        var existingItem = currentMediaItems.FirstOrDefault(x => x.Id == mediaId);
                        // Display order is the 1-based slot position. In the [7, 0, 5] example
                        // link 7 gets 1 and link 5 gets 3; a row is written only when its order
                        // changes.
                        if (existingItem != null && existingItem.DisplayOrder != i + 1)
                        {
                            existingItem.DisplayOrder = i + 1;
                            existingItem.UpdatedBy = currentUser.UserId;
                            existingItem.UpdatedByUserName = currentUser.UserName;
                            existingItem.UpdatedTime = DateTimeOffset.Now;
                            await _fuelRefillMediaRepository.UpdateAsync(existingItem);
                        }
                    }
                }
            }

            result.Result = Result.Ok;
            // Reports the re-derived difference stored on the ticket, with the same sign labels as
            // on create.
            result.Message = $"Cập nhật thông tin đổ dầu thành công. Chênh lệch: {fuelRefill.DifferenceLiters:F2} lít {(fuelRefill.DifferenceLiters >= 0 ? "(được hưởng)" : "(phải bù)")}";
        }
        catch (Exception ex)
        {
            result.Message = $"Lỗi: {ex.Message}";
        }

        return result;
    }

    /// <summary>
    /// Forwards to CreateOrUpdate, so it behaves exactly the same.
    /// </summary>
    [Obsolete("Sử dụng CreateOrUpdate thay thế")]
    public async Task<BaseResult> RefillFuelAsync(FuelRefillModel model, CurrentUser currentUser)
    {
        return await CreateOrUpdate(model, currentUser);
    }
}
