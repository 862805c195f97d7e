namespace Soldevel.BackEnd.Infrastructures.DTO.Models.Ads
{
    /// <summary>
    /// Model để cập nhật trạng thái AdsAccount.
    /// </summary>
    public class AdsAccountModel
    {
        /// <summary>
        /// Id AdsAccount cần cập nhật
        /// </summary>
        public int Id { get; set; }

        /// <summary>
        /// Bật/tắt cho sync + charts
        /// </summary>
        public bool IsActive { get; set; } = true;
    }
}
