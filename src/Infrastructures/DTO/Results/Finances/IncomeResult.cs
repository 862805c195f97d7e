/*
 * Income result whose constructor sets the inherited Result to Success.
 */
using Lada.Framework.DTO;

namespace Soldevel.BackEnd.Infrastructures.DTO.Results.Finances;

public class IncomeResult : BaseResult
{
    public IncomeResult()
    {
        Result = Result.Success;
    }
}
