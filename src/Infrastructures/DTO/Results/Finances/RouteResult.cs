/*
 * Carries a route's integer Id beside BaseResult's fields.
 */
using Lada.Framework.DTO;

namespace Soldevel.BackEnd.Infrastructures.DTO.Results.Finances;

public class RouteResult : BaseResult
{
    public int Id { get; set; }
}
