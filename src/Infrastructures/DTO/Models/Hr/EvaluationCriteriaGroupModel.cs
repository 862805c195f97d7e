namespace Soldevel.BackEnd.Infrastructures.DTO.Models.Hr;

/// <summary>
/// Nhóm tiêu chí đánh giá; Id null tạo mới.
/// </summary>
public class EvaluationCriteriaGroupModel
{
    public Guid? Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public int SortOrder { get; set; }
    public bool IsActive { get; set; } = true;
}
