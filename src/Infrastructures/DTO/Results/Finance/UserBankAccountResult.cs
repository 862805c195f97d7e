/*
 * Carries a user bank account's integer Id beside BaseResult's fields.
 */
using Lada.Framework.DTO;

namespace Soldevel.BackEnd.Infrastructures.DTO.Results.Finance;

public class UserBankAccountResult : BaseResult
{
    public int Id { get; set; }
}
