/*
 * Declares the internal price contract: a user-id access lookup, actor-scoped management of price
 * table versions (search, read, draft create and update, generate, approve, cancel, set an end
 * date, export), balance and applicability checks per agency and date, and an actor-free
 * ResolveAsync for pricing callers plus a reminder sweep run for a given day.
 */
using Lada.Framework.Data.Domains.Network;
using Lada.Framework.DTO.SmartTable;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Network;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Network;

namespace Soldevel.BackEnd.Infrastructures.Services.Network
{
    public interface IInternalPriceService
    {
        /// <summary>
        /// Takes a bare user id and returns the access object without a result wrapper.
        /// </summary>
        Task<InternalPriceAccess> GetAccessAsync(int userId);
        Task<SmartTableResult<InternalPriceVersionItem>> SearchVersionsAsync(SmartTableParam param, InternalPriceActor actor);
        Task<InternalPriceResult<InternalPriceVersionDetail>> GetVersionAsync(int id, InternalPriceActor actor);
        /// <summary>
        /// Later version steps address the version by its int id; UpdateDraftAsync, GenerateAsync,
        /// ApproveAsync, CancelAsync and SetEffectiveToAsync each pair that id with their own
        /// model.
        /// </summary>
        Task<InternalPriceResult<InternalPriceVersionItem>> CreateDraftAsync(InternalPriceVersionCreateModel model, InternalPriceActor actor);
        Task<InternalPriceResult<InternalPriceVersionItem>> UpdateDraftAsync(int id, InternalPriceVersionUpdateModel model, InternalPriceActor actor);
        Task<InternalPriceResult<InternalPriceVersionItem>> GenerateAsync(int id, InternalPriceGenerateModel model, InternalPriceActor actor);
        Task<InternalPriceResult<InternalPriceVersionItem>> ApproveAsync(int id, InternalPriceApproveModel model, InternalPriceActor actor);
        Task<InternalPriceResult<InternalPriceVersionItem>> CancelAsync(int id, InternalPriceCancelModel model, InternalPriceActor actor);
        Task<InternalPriceResult<InternalPriceVersionItem>> SetEffectiveToAsync(int id, InternalPriceEffectiveToModel model, InternalPriceActor actor);
        /// <summary>
        /// agencyId, date and draftVersionId are all nullable, so the check can run without naming
        /// an agency or a draft.
        /// </summary>
        Task<InternalPriceResult<InternalPriceBalanceItem>> BalanceCheckAsync(int? agencyId, DateTime? date, int? draftVersionId, InternalPriceActor actor);
        Task<InternalPriceResult<InternalPriceApplicableItem>> GetApplicableAsync(int? agencyId, DateTime? date, InternalPriceActor actor);
        /// <summary>
        /// The code is built from a table kind and an optional date and returned as a string inside
        /// the result wrapper.
        /// </summary>
        Task<InternalPriceResult<string>> SuggestVersionCodeAsync(InternalPriceTableKind kind, DateTime? date, InternalPriceActor actor);
        Task<InternalPriceResult<List<InternalPriceAgencyOption>>> GetFranchiseAgenciesAsync(InternalPriceActor actor);

        /// <summary>
        /// Lớp hẹp duy nhất mà đường bưu kiện gọi để lấy giá nội bộ. Trả null khi không có giá cho đại lý —
        /// đường tính giá coi null là "quay về cơ chế cũ" và giữ nguyên mọi quy tắc phí khác.
        /// </summary>
        Task<InternalPriceResolved> ResolveAsync(InternalPriceTableKind kind, int? agencyId, DateTime date);
        /// <summary>
        /// Returns the file result directly rather than inside an InternalPriceResult.
        /// </summary>
        Task<InternalPriceFileResult> ExportVersionAsync(int id, InternalPriceActor actor);
        /// <summary>
        /// Takes the reference day as a parameter and needs no actor.
        /// </summary>
        Task<int> SendEffectiveSoonRemindersAsync(DateTime today);
    }
}
