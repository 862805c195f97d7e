/*
 * Serves reconciliation work: two search entry points hand the caller's paging parameters and user
 * id to GetCustomerSummaryAsync and GetReconciliableOrdersAsync. A private check decides whether a
 * user may reach a customer, using the visibility resolver and the co-manager records.
 * Transfer-proof images are saved in two steps: the unified media service first turns each
 * uploaded file into a media record, then a ReconciliationMedia row links that media to the
 * reconciliation. Reading the images back follows those links in order and asks the same service
 * for each image's URL. All dependencies arrive through the constructor and are held read-only, so
 * calls share no mutable state.
 */
using AutoMapper;
using Lada.Framework.Data.Domains.Crm;
using Lada.Framework.Data.Domains.Finance;
using Lada.Framework.Data.Domains.Finance.Wallets;
using Lada.Framework.Data.Domains.Orders;
using Lada.Framework.Data.Repositories;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Finances;
using Lada.Framework.DTO.SmartTable;
using Soldevel.BackEnd.Infrastructures.Services.Finance;
using Soldevel.BackEnd.Infrastructures.Services.Orders;
using Soldevel.BackEnd.Infrastructures.Services.Identity;
using Microsoft.EntityFrameworkCore;
using Lada.Framework.DTO;
using Lada.Framework.Infrastructures;

namespace Soldevel.BackEnd.Infrastructures.Services.Finances;

/// <summary>
/// Service để quản lý đối soát và báo cáo
/// </summary>
public partial class ReconciliationService : IReconciliationService
{
    private readonly IRepository<Reconciliation> _reconciliationRepository;
    private readonly IRepository<ReconciliationOrder> _reconciliationOrderRepository;
    private readonly IRepository<Order> _orderRepository;
    private readonly IRepository<OrderFin> _orderFinRepository;
    private readonly IRepository<Customer> _customerRepository;
    private readonly IRepository<Wallet> _walletRepository;
    private readonly IRepository<Transaction> _transactionRepository;
    private readonly IOrderTrackService _orderTrackService;
    private readonly IUserService _userService;
    private readonly IRepository<CustomerCoManager> _coManagerRepository;
    private readonly IReconciliationVisibilityResolver _visibilityResolver;
    /// <summary>
    /// The constructor defaults this to null, so any code that uses it must handle its absence.
    /// </summary>
    private readonly Soldevel.BackEnd.Infrastructures.Services.Network.IFranchiseReturnFeeDebtService? _franchiseDebts;
    private readonly IRepository<ReconciliationMedia> _reconciliationMediaRepository;
    private readonly Lada.Framework.Infrastructures.Services.IUnifiedMediaService _unifiedMediaService;

    /// <summary>
    /// Only franchiseDebts is optional; every other dependency is stored exactly as given, with no
    /// null checks.
    /// </summary>
    public ReconciliationService(
        IRepository<Reconciliation> reconciliationRepository,
        IRepository<ReconciliationOrder> reconciliationOrderRepository,
        IRepository<Order> orderRepository,
        IRepository<OrderFin> orderFinRepository,
        IRepository<Customer> customerRepository,
        IRepository<Wallet> walletRepository,
        IRepository<Transaction> transactionRepository,
        IOrderTrackService orderTrackService,
        IUserService userService,
        IRepository<CustomerCoManager> coManagerRepository,
        IReconciliationVisibilityResolver visibilityResolver,
        IRepository<ReconciliationMedia> reconciliationMediaRepository,
        Lada.Framework.Infrastructures.Services.IUnifiedMediaService unifiedMediaService,
        Soldevel.BackEnd.Infrastructures.Services.Network.IFranchiseReturnFeeDebtService? franchiseDebts = null)
    {
        _franchiseDebts = franchiseDebts;
        _reconciliationRepository = reconciliationRepository;
        _reconciliationOrderRepository = reconciliationOrderRepository;
        _orderRepository = orderRepository;
        _orderFinRepository = orderFinRepository;
        _customerRepository = customerRepository;
        _walletRepository = walletRepository;
        _transactionRepository = transactionRepository;
        _orderTrackService = orderTrackService;
        _userService = userService;
        _coManagerRepository = coManagerRepository;
        _visibilityResolver = visibilityResolver;
        _reconciliationMediaRepository = reconciliationMediaRepository;
        _unifiedMediaService = unifiedMediaService;
    }

    /// <summary>
    /// Kiểm tra user có quyền truy cập khách hàng: NV CS chính hoặc NV đồng quản lý nằm trong phạm vi user.
    /// </summary>
    private async Task<bool> CoQuyenTruyCapKhachHangAsync(int customerManagerId, int customerId, int userId)
    {
        // The access rule is checked in a fixed order: an unrestricted scope grants everything, an
        // empty scope denies everything, and staff ids are compared only in the remaining case.
        var v = await _visibilityResolver.ResolveAsync(userId);
        if (v.Unrestricted) return true;
        if (v.IsEmpty) return false;

        // The ids are materialised once so the same list serves both the in-memory check and the
        // Contains inside the database query, which EF Core translates to an IN list.
        var visibleIds = v.VisibleStaffIds.ToList();
        // A visible primary manager is enough, and then the co-manager query never runs. Example:
        // with visible ids {3, 7} and manager 7, the method returns true without touching the
        // database.
        if (visibleIds.Contains(customerManagerId)) return true;

        // Soft-deleted co-manager rows are excluded, so removing a co-manager also removes the
        // access that assignment gave.
        var coAllowed = await _coManagerRepository.Query()
            .AnyAsync(cm => cm.CustomerId == customerId && visibleIds.Contains(cm.UserId) && !cm.IsDeleted);
        return coAllowed;
    }


    /// <summary>
    /// Tìm kiếm khách hàng để đối soát (SmartTable)
    /// </summary>
    public async Task<SmartTableResult<CustomerReconciliationSummaryItem>> SearchCustomersForReconciliation(
        SmartTableParam param, 
        int userId)
    {
        return await GetCustomerSummaryAsync(param, userId);
    }

    /// <summary>
    /// Tìm kiếm đơn hàng có thể đối soát (SmartTable)
    /// </summary>
    public async Task<SmartTableResult<ReconciliableOrderItem>> SearchReconciliableOrders(
        SmartTableParam param,
        int userId,
        ReconciliationType? reconciliationType = null)
    {
        // The argument order differs from this method's signature: the type filter goes second. A
        // null type is passed through unchanged.
        return await GetReconciliableOrdersAsync(param, reconciliationType, userId);
    }

    /// <summary>
    /// Lưu ảnh chứng từ chuyển tiền của phiếu đối soát: mỗi ảnh thành một media record gắn với phiếu.
    /// </summary>
    public async Task<BaseResult> UploadTransferProof(int reconciliationId, List<IFormFile> files, CurrentUser currentUser)
    {
        // The reconciliation's existence is checked before any file is processed, so no media is
        // created for a reconciliation that does not exist.
        if (!await _reconciliationRepository.Query().AnyAsync(r => r.Id == reconciliationId))
            return new BaseResult { Result = Result.Failure, Message = "Không tìm thấy đối soát" };

        // An empty file list skips the loop and still reports success.
        for (int i = 0; i < files.Count; i++)
        {
            // DisplayOrder and the caption counter are both 1-based. With three files, the second
            // file gets order 2 and the caption index 2/3.
            var processResult = await _unifiedMediaService.ProcessImageWithDatabaseAsync(files[i], new Lada.Framework.DTO.Models.Media.ImageSaveOptions
            {
                ImageType = Lada.Framework.Data.Enums.ImageType.PaymentSlip,
                SaveToDatabase = true,
                DisplayOrder = i + 1,
                AltText = $"Chứng từ chuyển tiền đối soát {reconciliationId}",
                Caption = $"Ảnh chứng từ chuyển tiền {i + 1}/{files.Count}",
                CreatedBy = currentUser.UserId,
                CreatedByUserName = currentUser.UserName,
                UpdatedBy = currentUser.UserId,
                UpdatedByUserName = currentUser.UserName
            });
            // Processing stops at the first failed file. Images handled before it stay saved along
            // with their links, because nothing here undoes them.
            if (processResult.Result != Result.Success || processResult.MediaId == null)
                return new BaseResult { Result = Result.Failure, Message = $"Lỗi khi xử lý ảnh \"{files[i].FileName}\": {processResult.Message}" };

            // The link row stores the same 1-based order as the media, and GetTransferProof sorts
            // on that order after creation time.
            await _reconciliationMediaRepository.InsertAsync(new ReconciliationMedia
            {
                ReconciliationId = reconciliationId,
                MediaId = processResult.MediaId.Value,
                DisplayOrder = i + 1,
                CreatedBy = currentUser.UserId,
                CreatedByUserName = currentUser.UserName
            });
        }

        return new BaseResult { Result = Result.Success, Message = "Upload ảnh chứng từ thành công" };
    }

    /// <summary>
    /// Danh sách ảnh chứng từ chuyển tiền của phiếu đối soát; null khi không có phiếu.
    /// </summary>
    public async Task<List<Soldevel.BackEnd.Infrastructures.DTO.Items.Medias.MediaItem>?> GetTransferProof(int reconciliationId)
    {
        // Returning null here tells a missing reconciliation apart from one that has no images,
        // which yields an empty list.
        if (!await _reconciliationRepository.Query().AnyAsync(r => r.Id == reconciliationId))
            return null;

        // Sorting by creation time first keeps separate uploads apart, since each upload restarts
        // DisplayOrder at 1. Within one upload, the order follows the original file order.
        var medias = await _reconciliationMediaRepository.Query()
            .Where(x => x.ReconciliationId == reconciliationId)
            .OrderBy(x => x.CreatedTime).ThenBy(x => x.DisplayOrder)
            .Select(x => x.Media!)
            .ToListAsync();

        var items = new List<Soldevel.BackEnd.Infrastructures.DTO.Items.Medias.MediaItem>();
        foreach (var media in medias)
        {
            // URLs are resolved one at a time, in the sorted order. The DisplayOrder returned here
            // comes from the media record, not from the link row.
            items.Add(new Soldevel.BackEnd.Infrastructures.DTO.Items.Medias.MediaItem
            {
                Id = media.Id,
                Url = await _unifiedMediaService.GetUrlBySystemPathAsync(media.SystemPath ?? string.Empty),
                AltText = media.AltText,
                Caption = media.Caption,
                DisplayOrder = media.DisplayOrder
            });
        }
        return items;
    }
}
