/*
 * Shapes one driver evaluation: a header for a user with evaluation type, status and evaluator,
 * plus a list of per-criterion score lines.
 */
using Lada.Framework.Data.Enums;

namespace Soldevel.BackEnd.Infrastructures.DTO.Models.Hr;

public class DriverEvaluationModel
{
    public Guid? Id { get; set; }
    public int UserId { get; set; }
    public EvaluationType EvaluationType { get; set; }
    /// <summary>
    /// Status is a bare int rather than an enum, so any integer binds here.
    /// </summary>
    public int Status { get; set; }
    public int? EvaluatedBy { get; set; }
    public string? Note { get; set; }
    public List<DriverEvaluationDetailModel> Details { get; set; } = [];
}

public class DriverEvaluationDetailModel
{
    public Guid? Id { get; set; }
    public Guid CriteriaId { get; set; }
    public int? Day { get; set; }
    public decimal AchievedScore { get; set; }
}
