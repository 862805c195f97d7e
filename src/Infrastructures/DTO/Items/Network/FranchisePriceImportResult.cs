/*
 * Outcome of a price file import: an optional preview, an optional saved version, and per-row
 * errors.
 */
using Lada.Framework.DTO;

namespace Soldevel.BackEnd.Infrastructures.DTO.Items.Network;

public class FranchisePriceImportResult : BaseResult
{
    public FranchisePricePreviewItem? Preview { get; set; }
    public FranchisePriceVersionItem? Version { get; set; }
    public System.Collections.Generic.List<FranchisePriceRowError> Errors { get; set; } = new();
}
