/*
 * Describes one salary level: a score band from MinScore to MaxScore and the probation and
 * official salary amounts for that level.
 */
namespace Soldevel.BackEnd.Infrastructures.DTO.Models.Hr;

public class DriverSalaryScaleModel
{
    public Guid? Id { get; set; }
    public int Level { get; set; }
    public string LevelName { get; set; } = string.Empty;
    public decimal MinScore { get; set; }
    public decimal MaxScore { get; set; }
    public decimal ProbationSalary { get; set; }
    public decimal OfficialSalary { get; set; }
    public int SortOrder { get; set; }
    public bool IsActive { get; set; } = true;
}
