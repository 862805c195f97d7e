/*
 * Franchise settlements: access lookup, search, generation, publish, confirm, lock, invoicing,
 * export and agency lists.
 */
using Soldevel.BackEnd.Infrastructures.DTO.Items.Network;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Network;
using Lada.Framework.DTO.SmartTable;

namespace Soldevel.BackEnd.Infrastructures.Services.Network;

/// <summary>
/// Most members return InternalPriceResult wrappers and take an InternalPriceActor.
/// </summary>
public interface IFranchiseSettlementService
{
    Task<FranchiseSettlementAccess> GetAccessAsync(int userId);

    Task<SmartTableResult<FranchiseSettlementItem>> SearchAsync(SmartTableParam param,
        InternalPriceActor actor);

    Task<InternalPriceResult<FranchiseSettlementDetail>> GetAsync(int id, InternalPriceActor actor);

    Task<InternalPriceResult<FranchiseSettlementGenerateItem>> GenerateAsync(
        FranchiseSettlementGenerateModel model, InternalPriceActor actor);

    /// <summary>
    /// Takes the period as an int, an optional agency id and a plain actor name, with no
    /// InternalPriceActor, and returns an unwrapped item.
    /// </summary>
    Task<FranchiseSettlementGenerateItem> GenerateForPeriodAsync(int period, int? agencyId, string actorUserName);

    Task<InternalPriceResult<FranchiseSettlementItem>> PublishAsync(int id,
        FranchiseSettlementNoteModel model, InternalPriceActor actor);

    Task<InternalPriceResult<FranchiseSettlementItem>> ConfirmAsync(int id, InternalPriceActor actor);

    /// <summary>
    /// Takes no arguments and returns an int.
    /// </summary>
    Task<int> AutoConfirmDueAsync();

    Task<InternalPriceResult<FranchiseSettlementItem>> LockAsync(int id,
        FranchiseSettlementNoteModel model, InternalPriceActor actor);

    Task<InternalPriceResult<FranchiseSettlementItem>> MarkInvoicedAsync(int id,
        FranchiseSettlementInvoiceModel model, InternalPriceActor actor);

    /// <summary>
    /// The export kind is chosen by an int type argument.
    /// </summary>
    Task<FranchiseSettlementFileResult> ExportAsync(int id, int type, InternalPriceActor actor);

    Task<InternalPriceResult<List<FranchiseSettlementAgencyItem>>> ListAgenciesAsync(
        InternalPriceActor actor);
}
