using Lada.Framework.Data.Domains.BaseEntities;

namespace Lada.Framework.Data.Domains.Finance;

/// <summary>
/// One upload of a fuel card statement file.
/// </summary>
public class FuelCardStatementImport : BaseEntityWithKey<int>
{
}
