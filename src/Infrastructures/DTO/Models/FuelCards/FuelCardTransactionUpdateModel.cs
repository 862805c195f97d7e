using Lada.Framework.DTO;

namespace Soldevel.BackEnd.Infrastructures.DTO.Models.FuelCards;

/// <summary>
/// The fields of a fuel card statement line an accountant may correct.
/// </summary>
public class FuelCardTransactionUpdateModel : BaseModel<Guid>
{
    public decimal RawAmount { get; set; }
    public string? TransactionType { get; set; }
    public string? Location { get; set; }
    public string? ProcessNote { get; set; }
}
