/*
 * Outcome of editing one price line: the updated line, the affected version, and field-level
 * errors.
 */
using Lada.Framework.DTO;

namespace Soldevel.BackEnd.Infrastructures.DTO.Items.Network;

public class FranchisePriceLineResult : BaseResult
{
    public FranchisePriceLineItem? Line { get; set; }
    public FranchisePriceVersionItem? Version { get; set; }
    public System.Collections.Generic.List<FranchisePriceFieldError> Errors { get; set; } = new();
}
