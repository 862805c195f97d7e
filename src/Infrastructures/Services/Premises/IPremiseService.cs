using Lada.Framework.DTO;
using Lada.Framework.DTO.SmartTable;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Premises;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Premises;
using Soldevel.BackEnd.Infrastructures.DTO.Results.Premises;
using System.Threading.Tasks;

namespace Soldevel.BackEnd.Infrastructures.Services.Premises
{
    /// <summary>
    /// Candidate premises under evaluation, with status, finance and media.
    /// </summary>
    public interface IPremiseService
    {
        Task<SmartTableResult<PremiseItem>> Search(SmartTableParam param);

        /// <summary>
        /// A single call inserts or updates, depending on the model's id.
        /// </summary>
        Task<BaseResult> CreateOrUpdate(PremiseModel model);

        Task<PremiseResult> GetById(int id);

        Task<BaseResult> Delete(int id);

        /// <summary>
        /// Status is changed only through this call, not through CreateOrUpdate.
        /// </summary>
        Task<BaseResult> ChangeStatus(PremiseStatusModel model);

        /// <summary>
        /// Cập nhật thông tin tài chính & hợp đồng của môt mặt bằng
        /// </summary>
        Task<BaseResult> UpdateFinancial(PremiseFinancialModel model);

        /// <summary>
        /// Xóa media mặt bằng (ảnh/video) – thu hồi tệp trên S3.
        /// </summary>
        Task<BaseResult> DeleteMedia(int premiseMediaId);
    }
}
