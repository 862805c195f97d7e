namespace Lada.Framework.Data.Enums;

/// <summary>
/// Status of a wallet; ACTIVE, Actice and Enabled are Active under the names older code uses.
/// </summary>
public enum WalletStatus
{
    Inactive = 0,
    Active = 1,
    ACTIVE = Active,
    Actice = Active,
    Enabled = Active,
}
