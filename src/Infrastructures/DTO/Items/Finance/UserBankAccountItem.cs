/*
 * A user's bank account row on BaseItem<int>, with the user's and bank's names beside their ids
 * and an ExpenseCount.
 */
using Lada.Framework.DTO;

namespace Soldevel.BackEnd.Infrastructures.DTO.Items.Finance;

/// <summary>
/// A user's bank account as listed.
/// </summary>
public class UserBankAccountItem : BaseItem<int>
{
    public int UserId { get; set; }
    public string? UserName { get; set; }
    public string? UserFullName { get; set; }
    public int BankId { get; set; }
    public string? BankName { get; set; }
    public string? BankCode { get; set; }
    /// <summary>
    /// AccountNumber and AccountHolderName have no default, so they are null until set.
    /// </summary>
    public string AccountNumber { get; set; }
    public string AccountHolderName { get; set; }
    public bool IsDefault { get; set; }
    public string? Note { get; set; }
    public int ExpenseCount { get; set; }
}
