/*
 * Describes one call path: a name and a relative path tied to a version through CallPathVersionId,
 * with that version's Version, Build and Domain carried alongside.
 */
using Lada.Framework.DTO;

namespace Soldevel.BackEnd.Infrastructures.DTO.Models.Settings;

public class CallPathModel : BaseModel<int>
{
    public string Name { get; set; }
    public string RelativePath { get; set; }
    public int CallPathVersionId { get; set; }
    public string Version { get; set; }
    public string Build { get; set; }
    public string Domain { get; set; }
    public string Description { get; set; } = string.Empty;
    public int UpdatedBy { get; set; }
    public string UpdatedByUserName { get; set; } = string.Empty;
}
