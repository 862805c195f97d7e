/*
 * Describes one driver salary level: its score bounds from MinScore to MaxScore, probation and
 * official salaries, whether it is active, and its sort position.
 */
using System;

namespace Soldevel.BackEnd.Infrastructures.DTO.Items.Hr;

public class DriverSalaryScaleItem
{
    public Guid Id { get; set; }
    public int Level { get; set; }
    public string LevelName { get; set; } = string.Empty;
    public decimal MinScore { get; set; }
    public decimal MaxScore { get; set; }
    public decimal ProbationSalary { get; set; }
    public decimal OfficialSalary { get; set; }
    public bool IsActive { get; set; }
    public int SortOrder { get; set; }
}
