using System.Linq;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Network;
using Lada.Framework.Data.Domains.Cms;
using Lada.Framework.Infrastructures.Services.Network;

// ApiService — catalog cho form chọn Section. Lấy icon từ catalog
// tập trung Lada.Framework.Data.Domains.Cms.BlockIconCatalog —
// KHÔNG hardcode icon ở đây. Không I/O.
namespace Soldevel.BackEnd.Infrastructures.Services.Network;

/// <summary>
/// Builds form options from the shared icon catalog and section rules; icons are copied into option
/// DTOs so the catalog type never reaches the client.
/// </summary>
public static class FranchisePortalSectionFormOptions
{
    /// <summary>
    /// Lấy catalog từ <see cref="BlockIconCatalog.All"/>.
    /// </summary>
    public static FranchisePortalSectionFormOptionsItem Build()
    {
        // Reserved slugs are sorted so the list comes out in a stable order on every call.
        return new FranchisePortalSectionFormOptionsItem
        {
            Icons = BlockIconCatalog.All
                .Select(i => new FranchisePortalIconOption
                {
                    Key = i.Key,
                    Label = i.Label,
                    FaClass = i.FaClass,
                    Svg = i.Svg
                })
                .ToList(),
            ReservedSlugs = FranchisePortalSectionRules.ReservedSlugs.OrderBy(s => s).ToList(),
            BasePath = "/thong-tin-nhuong-quyen"
        };
    }
}
