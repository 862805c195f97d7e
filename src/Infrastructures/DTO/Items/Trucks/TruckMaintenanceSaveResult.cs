/*
 * Returns the outcome of saving a maintenance record, together with the record's id.
 */
using Lada.Framework.DTO;

namespace Soldevel.BackEnd.Infrastructures.DTO.Items.Trucks;

public class TruckMaintenanceSaveResult : BaseResult
{
    public int Id { get; set; }
}
