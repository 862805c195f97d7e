namespace Lada.Framework.Data.Domains.Network;

public enum InternalPriceTableKind
{
}
