using Lada.Framework.Data.Domains.BaseEntities;

namespace Lada.Framework.Data.Domains.Network;

public class AgencyRoute : BaseEntityWithKey<int>
{
}
