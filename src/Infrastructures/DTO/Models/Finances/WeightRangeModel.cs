/*
 * Holds integer Min and Max bounds; nothing checks that Min <= Max.
 */
namespace Soldevel.BackEnd.Infrastructures.DTO.Models.Finances;

public class WeightRangeModel
{
    public int Min { get; set; }
    public int Max { get; set; }
}
