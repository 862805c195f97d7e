using Lada.Framework.DTO;

namespace Soldevel.BackEnd.Infrastructures.DTO.Models.Training;

/// <summary>
/// Chương của khoá học, tạo mới hay cập nhật.
/// </summary>
public class SectionModel : BaseModel<int>
{
    public int CourseId { get; set; }
    public string? Title { get; set; }
    public string? Description { get; set; }
    public int OrderNumber { get; set; }
    public int GlobalOrder { get; set; }
}
