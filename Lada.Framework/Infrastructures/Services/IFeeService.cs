using Lada.Framework.DTO.Models;
using Lada.Framework.DTO.Results;

namespace Lada.Framework.Infrastructures.Services;

/// <summary>
/// Route fee between two wards, from the price lists.
/// </summary>
public interface IFeeService
{
    Task<FeeResult> GetFeeByWard(FeeByWardModel model, string? apiKey);
}
