namespace Soldevel.BackEnd.Infrastructures.DTO.Items.Hr;

/// <summary>
/// Một tiêu chí đánh giá lái xe.
/// </summary>
public class EvaluationCriteriaItem
{
    public Guid Id { get; set; }
    public Guid GroupId { get; set; }
    public string Name { get; set; } = string.Empty;
    public decimal MaxScore { get; set; }
    public int SortOrder { get; set; }
    public bool IsActive { get; set; }
}
