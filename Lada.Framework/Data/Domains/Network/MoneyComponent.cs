namespace Lada.Framework.Data.Domains.Network;

/// <summary>The wallet money components under the short name some readers use.</summary>
public static class MoneyComponent
{
    public const WalletMoneyComponent Amount = WalletMoneyComponent.Amount;
    public const WalletMoneyComponent None = WalletMoneyComponent.None;
}
