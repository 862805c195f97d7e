using System;
using Lada.Framework.DTO;

namespace Soldevel.BackEnd.Infrastructures.DTO.Results.Media
{
    /// <summary>
    /// Kết quả lưu media
    /// </summary>
    public class SaveMediaResult : BaseResult
    {
        /// <summary>
        /// Tên file input
        /// </summary>
        public string InputFilename { get; set; }

        /// <summary>
        /// Tên file output
        /// </summary>
        public string OutputFileName { get; set; }

        /// <summary>
        /// URL đầy đủ của file
        /// </summary>
        public string Url { get; set; }

        /// <summary>
        /// ID của media trong database
        /// </summary>
        public Guid? MediaId { get; set; }
    }

    /// <summary>
    /// Kết quả upload ảnh
    /// </summary>
    public class UploadPictureResult : BaseResult
    {
        /// <summary>
        /// URL đầy đủ của ảnh
        /// </summary>
        public string Url { get; set; }
    }
}
