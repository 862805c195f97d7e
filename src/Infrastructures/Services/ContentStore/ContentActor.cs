namespace Soldevel.BackEnd.Infrastructures.Services.ContentStore
{
    /// <summary>
    /// Tác nhân thao tác nội dung — đổ vào cột quản trị chuẩn: CreatedBy /
    /// CreatedByUserName / UpdatedBy / UpdatedByUserName / CreatedTime /
    /// UpdatedTime, và vào audit log.
    /// </summary>
    public class ContentActor
    {
        public int UserId { get; set; }

        /// <summary>Username của người thao tác.</summary>
        public string UserName { get; set; } = string.Empty;

        /// <summary>Kênh thao tác; mặc định "admin".</summary>
        public string Client { get; set; } = "admin";

        /// <summary>
        /// May stay null; it is copied as is into the audit log.
        /// </summary>
        public string RequestId { get; set; }
    }
}
