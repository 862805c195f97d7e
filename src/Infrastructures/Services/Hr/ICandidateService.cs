using Soldevel.BackEnd.Infrastructures.DTO.Items.Hr;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Hr;
using Lada.Framework.DTO;
using Lada.Framework.DTO.SmartTable;

namespace Soldevel.BackEnd.Infrastructures.Services.Hr;

/// <summary>
/// Recruitment candidates: basic data plus a separate review score model.
/// </summary>
public interface ICandidateService
{
    /// <summary>
    /// Tìm kiếm danh sách candidate
    /// </summary>
    Task<SmartTableResult<CandidateItem>> Search(SmartTableParam param);

    /// <summary>
    /// Xóa candidate
    /// </summary>
    Task<BaseResult> Delete(int id);

    /// <summary>
    /// Lấy CandidateReview Model để update
    /// </summary>
    Task<CandidateReviewModel?> GetReviewModelById(int id);

    /// <summary>
    /// Cập nhật điểm đánh giá
    /// </summary>
    Task<BaseResult> UpdateReview(CandidateReviewModel model);

    /// <summary>
    /// Tạo mới candidate
    /// </summary>
    Task<BaseResult> Create(CandidateModel model);

    /// <summary>
    /// Lấy thông tin candidate theo ID
    /// </summary>
    Task<CandidateModel?> GetById(int id);

    /// <summary>
    /// Cập nhật candidate
    /// </summary>
    Task<BaseResult> Update(CandidateModel model);
}
