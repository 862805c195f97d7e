/*
 * Request carrying a fuel card's current debt as of a cutoff date, with notes and the creating
 * user's id and name.
 */
namespace Soldevel.BackEnd.Infrastructures.DTO.Models.Finances;

public class InitializeDebtModel
{
    public int FuelCardId { get; set; }
    public decimal CurrentDebt { get; set; }
    public DateTimeOffset CutoffDate { get; set; }
    public string Notes { get; set; } = string.Empty;
    public int CreatedBy { get; set; }
    public string CreatedByUserName { get; set; } = string.Empty;
}
