namespace Soldevel.BackEnd.Infrastructures.DTO.Items.FuelCards;

/// <summary>
/// A fuel card in a picker.
/// </summary>
public class FuelCardOptionItem
{
    public int Id { get; set; }
    public string CardNumber { get; set; }
    public string? CardholderName { get; set; }
    public string? BankName { get; set; }
}
