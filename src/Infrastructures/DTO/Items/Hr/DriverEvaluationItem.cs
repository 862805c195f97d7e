/*
 * Carries one driver evaluation: its type, evaluator, total score percent, any salary scale and
 * base salary it settled, status, and the per-criterion scores in Details.
 */
using System;
using System.Collections.Generic;

namespace Soldevel.BackEnd.Infrastructures.DTO.Items.Hr;

public class DriverEvaluationItem
{
    public Guid Id { get; set; }
    public int UserId { get; set; }
    public string? UserName { get; set; } = string.Empty;
    public string? UserFullName { get; set; } = string.Empty;

    /// <summary>
    /// EvaluationType and Status are plain ints. Their display text is held separately in the
    /// matching Str fields.
    /// </summary>
    public int EvaluationType { get; set; }
    public string? EvaluationTypeStr { get; set; } = string.Empty;
    public int EvaluatedBy { get; set; }
    public string? EvaluatedByName { get; set; } = string.Empty;

    public decimal TotalScorePercent { get; set; }
    public string? DeterminedSalaryScaleName { get; set; }
    /// <summary>
    /// Nullable, so an evaluation can exist without a base salary.
    /// </summary>
    public decimal? DeterminedBaseSalary { get; set; }

    public int Status { get; set; }
    public string? StatusStr { get; set; } = string.Empty;
    public string? Note { get; set; }
    public string CreatedTime { get; set; } = string.Empty;

    /// <summary>
    /// Starts as an empty list.
    /// </summary>
    public List<DriverEvaluationDetailItem> Details { get; set; } = new();
}
