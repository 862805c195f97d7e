/*
 * Pairs a permission ID with an employee category; the update wrapper sends a whole list of these
 * pairs at once.
 */
using Lada.Framework.Data.Enums;

namespace Soldevel.BackEnd.Infrastructures.DTO.Models.Hr;

public class HrPermissionMappingModel
{
    public int PermissionId { get; set; }
    public EmployeeCategory EmployeeCategory { get; set; }
}

public class UpdateHrPermissionMappingModel
{
    public List<HrPermissionMappingModel> Mappings { get; set; } = [];
}
