/*
 * Holds a wallet's id, balance, status text, owner identity and whether its balance may be
 * adjusted.
 */
namespace Soldevel.BackEnd.Infrastructures.DTO.Models.Finances;

public class WalletDetailModel
{
    public int Id { get; set; }
    public decimal Balance { get; set; }
    public string? WalletStatus { get; set; }
    public int UserId { get; set; }
    public string? UserName { get; set; }
    public string? FullName { get; set; }
    public bool CanAdjustBalance { get; set; }
}
