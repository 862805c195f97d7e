using Lada.Framework.Data.Domains.BaseEntities;

namespace Lada.Framework.Data.Domains.Network;

public class FranchiseReturnFeeDebt : BaseEntityWithKey<int>
{
}
