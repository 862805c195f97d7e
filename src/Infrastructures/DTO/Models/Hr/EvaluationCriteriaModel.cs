namespace Soldevel.BackEnd.Infrastructures.DTO.Models.Hr;

/// <summary>
/// Tiêu chí đánh giá; Id null tạo mới.
/// </summary>
public class EvaluationCriteriaModel
{
    public Guid? Id { get; set; }
    public Guid GroupId { get; set; }
    public string Name { get; set; } = string.Empty;
    public decimal MaxScore { get; set; }
    public int SortOrder { get; set; }
    public bool IsActive { get; set; } = true;
}
