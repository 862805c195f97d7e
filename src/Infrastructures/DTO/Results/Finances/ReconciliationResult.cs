/*
 * Wraps an optional ReconciliationItem in Data beside BaseResult's fields.
 */
using Lada.Framework.DTO;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Finances;

namespace Soldevel.BackEnd.Infrastructures.DTO.Results.Finances;

public class ReconciliationResult : BaseResult
{
    public ReconciliationItem? Data { get; set; }
}
