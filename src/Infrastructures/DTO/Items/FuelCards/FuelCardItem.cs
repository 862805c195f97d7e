/*
 * Fuel card row on BaseItem<int>: number, holder, bank, card type, responsible user, status,
 * expiry, limit and current debt.
 */
using Lada.Framework.DTO;
using Lada.Framework.Data.Enums;

namespace Soldevel.BackEnd.Infrastructures.DTO.Items.FuelCards;

/// <summary>
/// A fuel card in the card list.
/// </summary>
public class FuelCardItem : BaseItem<int>
{
    public string CardNumber { get; set; }
    public string? CardholderName { get; set; }
    public string? BankName { get; set; }
    public string? CardType { get; set; }
    public int? ResponsibleUserId { get; set; }
    public string? ResponsibleUserName { get; set; }
    public FuelCardStatus Status { get; set; }
    public DateTimeOffset? ExpiryDate { get; set; }
    /// <summary>
    /// CreditLimit is nullable, so a card may have no limit, while CurrentDebt always holds a
    /// value.
    /// </summary>
    public decimal? CreditLimit { get; set; }
    public decimal CurrentDebt { get; set; }
    public string? QrCode { get; set; }
    public string? Notes { get; set; }
}
