/*
 * Describes a call-path version with its build, domain and default flag, plus a request naming a
 * source and a target version for copying call paths between them.
 */
using Lada.Framework.DTO;

namespace Soldevel.BackEnd.Infrastructures.DTO.Models.Settings;

public class CallPathVersionModel : BaseModel<int>
{
    public string Version { get; set; } = string.Empty;
    public string Build { get; set; } = string.Empty;
    public string Domain { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public bool IsDefault { get; set; }
    public int UpdatedBy { get; set; }
    public string UpdatedByUserName { get; set; } = string.Empty;
}

public class CopyCallPathRequest
{
    public int SourceVersionId { get; set; }
    public int TargetVersionId { get; set; }
}
