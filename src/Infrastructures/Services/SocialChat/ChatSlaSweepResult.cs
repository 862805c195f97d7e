using Microsoft.Extensions.Logging;
using Lada.Framework.Data.Domains.SocialChat;
using Lada.Framework.Infrastructures.Services;
using Lada.Framework.Data.Repositories;

namespace Soldevel.BackEnd.Infrastructures.Services.SocialChat
{
    /// <summary>
    /// Kết quả quét SLA, trả về để quan trắc tốt hơn log.
    /// </summary>
    public sealed record ChatSlaSweepResult
    {
        /// <summary>
        /// False means the sweep ran with the switch off, so the counts below stay at zero for that
        /// run.
        /// </summary>
        public bool Enabled { get; init; }
        public int ExaminedCount { get; init; }
        /// <summary>Bị chặn vì người cầm đang ngoài giờ làm việc; không gọi chúng là quá hạn.</summary>
        public int SkippedOffShiftCount { get; init; }
        public int RemindedCount { get; init; }
        public int ReclaimedCount { get; init; }
        public int RedistributedCount { get; init; }
        /// <summary>Kết quả quét hết hạn phiên "đang duyệt" — nhân sự vẫn nhận việc dè sau khi rời khỏi.</summary>
        public ChatPresenceExpirySweepResult PresenceExpiry { get; init; } = new();
    }
}
