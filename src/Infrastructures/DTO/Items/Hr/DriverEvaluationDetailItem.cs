/*
 * Holds one criterion's score within a driver evaluation: its group, maximum score, optional day
 * and achieved score.
 */
using System;

namespace Soldevel.BackEnd.Infrastructures.DTO.Items.Hr;

public class DriverEvaluationDetailItem
{
    public Guid Id { get; set; }
    public Guid CriteriaId { get; set; }
    public string CriteriaName { get; set; } = string.Empty;
    public string GroupName { get; set; } = string.Empty;
    public decimal MaxScore { get; set; }
    public int? Day { get; set; }
    public decimal AchievedScore { get; set; }
}
