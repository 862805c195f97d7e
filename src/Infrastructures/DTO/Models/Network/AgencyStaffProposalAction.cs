namespace Soldevel.BackEnd.Infrastructures.DTO.Models.Network
{
    /// <summary>
    /// Thao tác đề xuất nhân sự gửi qua API của bưu cục.
    /// </summary>
    public enum AgencyStaffProposalAction
    {
        /// <summary>
        /// Thêm mới hoặc cập nhật nhân sự.
        /// </summary>
        Upsert = 1,

        /// <summary>
        /// Xóa nhân sự.
        /// </summary>
        Delete = 2
    }
}
