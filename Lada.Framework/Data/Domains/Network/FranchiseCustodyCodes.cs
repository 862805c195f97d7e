namespace Lada.Framework.Data.Domains.Network;

/// <summary>
/// Ledger line codes of money an office only holds for Lada (cash collected on the order), not
/// its own earnings: they are left out of an office's margin.
/// </summary>
public static class FranchiseCustodyCodes
{
    /// <summary>COD cash collected (or held on assignment) by the delivery office.</summary>
    public const string CashOnHand = "E3";

    /// <summary>Carriage collected from the sender, handed in to Lada's account.</summary>
    public const string BankDeposit = "E1";
}
