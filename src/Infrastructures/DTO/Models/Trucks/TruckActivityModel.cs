/*
 * Describes one activity event of a user with a truck at an agency, with its type given by
 * ActionType.
 */
using System.ComponentModel.DataAnnotations;
using Lada.Framework.Data.Enums;
using Lada.Framework.DTO;

namespace Soldevel.BackEnd.Infrastructures.DTO.Models.Trucks;

public class TruckActivityModel : BaseModel<int>
{

    public int AgencyId { get; set; }
    public int TruckId { get; set; }
    public int UserId { get; set; }
    
    /// <summary>
    /// A null note passes MaxLength, while non-null text longer than 1024 characters fails.
    /// </summary>
    [MaxLength(1024)]
    public string Note { get; set; }
    public ActionType ActionType { get; set; }
    
    // Optional: allow updating odometer directly from Check-In/Out flow
    public int? CurrentOdo { get; set; }

}
