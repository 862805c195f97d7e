/*
 * Franchise price tables: template building, file preview and import, versions, ward search,
 * export and single-line edits keyed by ward id.
 */
using Soldevel.BackEnd.Infrastructures.DTO.Items.Network;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Network;
using Lada.Framework.DTO.SmartTable;

namespace Soldevel.BackEnd.Infrastructures.Services.Network;

public interface IFranchisePriceService
{
    Task<List<FranchisePriceProvinceItem>> GetTemplateProvincesAsync();

    Task<FranchisePriceFileResult> BuildTemplateAsync(IReadOnlyCollection<int> provinceIds);

    /// <summary>
    /// Preview and import both read a Stream and return FranchisePriceImportResult; only the import
    /// also takes a file name and an actor.
    /// </summary>
    Task<FranchisePriceImportResult> PreviewAsync(Stream file);

    Task<FranchisePriceImportResult> ImportAsync(Stream file, string fileName, FranchisePriceActor actor);

    Task<List<FranchisePriceVersionItem>> GetVersionsAsync();

    Task<FranchisePriceVersionItem> GetCurrentAsync();

    Task<List<FranchisePriceProvinceItem>> GetExportProvincesAsync();

    Task<SmartTableResult<FranchisePriceWardItem>> SearchWardsAsync(SmartTableParam param);

    Task<FranchisePriceFileResult> ExportAsync(FranchisePriceExportModel model, FranchisePriceActor actor);

    Task<FranchisePriceLineItem> GetLineAsync(int wardId);

    /// <summary>
    /// Lists wards in a province, by id, that have no price line.
    /// </summary>
    Task<List<FranchisePriceCatalogWardItem>> GetUnpricedWardsAsync(int provinceId);

    Task<FranchisePriceLineResult> CreateLineAsync(FranchisePriceLineModel model, FranchisePriceActor actor);

    /// <summary>
    /// The ward id to update is passed separately from the line model.
    /// </summary>
    Task<FranchisePriceLineResult> UpdateLineAsync(int wardId, FranchisePriceLineModel model,
        FranchisePriceActor actor);
}
