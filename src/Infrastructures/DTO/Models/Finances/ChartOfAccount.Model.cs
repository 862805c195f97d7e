namespace Soldevel.BackEnd.Infrastructures.DTO.Models.Finances;

/// <summary>
/// Model tài khoản kế toán
/// </summary>
public class ChartOfAccountModel
{
    /// <summary>
    /// ID
    /// </summary>
    public int Id { get; set; }

    /// <summary>
    /// Mã tài khoản
    /// </summary>
    public string Code { get; set; } = null!;

    /// <summary>
    /// Tên tài khoản
    /// </summary>
    public string Name { get; set; } = null!;

    /// <summary>
    /// Cấp bậc (1-4)
    /// </summary>
    public int Level { get; set; }

    /// <summary>
    /// Mã tài khoản cha
    /// </summary>
    public string? ParentCode { get; set; }

    /// <summary>
    /// Loại tài khoản
    /// </summary>
    public int Type { get; set; }

    /// <summary>
    /// Nhóm báo cáo
    /// </summary>
    public int Category { get; set; }

    /// <summary>
    /// Trạng thái hoạt động
    /// </summary>
    public bool IsActive { get; set; } = true;

    /// <summary>
    /// Mô tả
    /// </summary>
    public string? Description { get; set; }

    /// <summary>
    /// Người cập nhật cuối
    /// </summary>
    public int UpdatedBy { get; set; }

    /// <summary>
    /// Tên người cập nhật cuối
    /// </summary>
    public string? UpdatedByUserName { get; set; }
}
