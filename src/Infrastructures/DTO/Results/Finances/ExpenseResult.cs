/*
 * Carries an expense's Guid Id beside BaseResult's fields.
 */
using Lada.Framework.DTO;

namespace Soldevel.BackEnd.Infrastructures.DTO.Results.Finances;

public class ExpenseResult : BaseResult
{
    public Guid Id { get; set; }
}
