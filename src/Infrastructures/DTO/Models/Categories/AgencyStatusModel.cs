/*
 * Carries a status change for one agency: its Id, the new AgencyStatus, and the id and name of the
 * user making the change.
 */
using Lada.Framework.Data.Domains.Categories;
using Lada.Framework.Data.Enums;

namespace Soldevel.BackEnd.Infrastructures.DTO.Models.Categories;

public class AgencyStatusModel
{
    public int UpdatedBy { get; set; }
    public AgencyStatus NewStatus { get; set; }
    public int Id { get; set; }
    public string UpdatedByUserName { get; set; } = "";
}
