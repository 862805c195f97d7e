/*
 * Carries a customer address's integer Id beside BaseResult's fields.
 */
using Lada.Framework.DTO;

namespace Soldevel.BackEnd.Infrastructures.DTO.Results.Crm;

public class CustomerAddressResult : BaseResult
{
    public int Id { get; set; }
}
