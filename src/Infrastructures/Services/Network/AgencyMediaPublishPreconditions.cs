using System.Linq;
using System.Threading.Tasks;
using Lada.Framework.Data.Domains.Network;
using Lada.Framework.Infrastructures.Services.Network;

namespace Soldevel.BackEnd.Infrastructures.Services.Network
{
    /// <summary>
    /// ẢNH ở cả hai tầng: tầng 1 chặn thiếu ảnh bìa chụp thật đã duyệt, tầng 2 cảnh báo thiếu
    /// bộ ảnh.
    /// </summary>
    public sealed class AgencyMediaPublishPreconditions : IAgencyPublishPrecondition
    {
        /// <summary>Số ảnh nên có để trang hiển thị đầy đặn.</summary>
        public const int RecommendedPhotoCount = 6;

        /// <summary>
        /// Only media of this agency that pass AgencyPublicMedia.IsPublic count, so photos of other
        /// agencies in context.Media never satisfy either rule.
        /// </summary>
        public Task EvaluateAsync(AgencyPublishContext context, AgencyPublishCheck check)
        {
            var approved = context.Media
                .Where(m => m.AgencyId == context.Profile.AgencyId && AgencyPublicMedia.IsPublic(m))
                .ToList();

            // The cover must meet all three conditions at once: cover role, a real photo and
            // non-blank alt text; an approved cover without alt text still blocks.
            var hasLocationCover = approved.Any(m =>
                m.Role == AgencyMediaRole.Cover && m.IsRealPhoto && !string.IsNullOrWhiteSpace(m.AltText));

            if (!hasLocationCover)
                check.Block("Cover", "Cần ít nhất 1 ảnh bìa chụp thật tại bưu cục, đã duyệt và có mô tả ảnh (alt).");

            // The photo count only warns, so a page with just the one cover can still go live.
            if (approved.Count < RecommendedPhotoCount)
                check.Warn("Media",
                    $"Nên có ít nhất {RecommendedPhotoCount} ảnh đã duyệt (hiện có {approved.Count}).");

            return Task.CompletedTask;
        }
    }
}
