using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using Lada.Framework.Data.Enums;

namespace Soldevel.BackEnd.Infrastructures.DTO.Models.ContentStore
{
    /// <summary>
    /// Hai cách đưa bài vào hướng xuất bản; luồng chờ riêng là việc của nghiệp vụ sau này.
    /// </summary>
    public enum ContentPublishMode
    {
        /// <summary>
        /// Đưa bài vào hàng chờ đăng trước khi phát hành.
        /// </summary>
        [Description("Đưa vào hàng chờ đăng")]
        WaitToPublish = 1,

        /// <summary>
        /// Đưa bài đến hướng phát hành ngay khi được gọi.
        /// </summary>
        [Description("Đăng ngay")]
        PublishNow = 2
    }
}
