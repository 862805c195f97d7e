/*
 * Carries admin-entered connection settings for one ads platform. Platform defaults to Google and
 * IsActive to true when omitted. The named credential fields are optional strings without
 * annotations.
 */
using Lada.Framework.Data.Enums;

namespace Soldevel.BackEnd.Infrastructures.DTO.Models.Ads
{
    /// <summary>
    /// Model admin cập nhật credentials của 1 platform.
    /// </summary>
    public class AdsConnectionModel
    {
        public int Id { get; set; }

        public string Name { get; set; } = string.Empty;

        public AdsPlatform Platform { get; set; } = AdsPlatform.Google;

        public string? Description { get; set; }

        public string? ClientId { get; set; }

        public string? ClientSecret { get; set; }

        public string? DeveloperToken { get; set; }

        public string? LoginCustomerId { get; set; }

        public string? RedirectUri { get; set; }

        public string? ApiVersion { get; set; }

        public bool IsActive { get; set; } = true;

        /// <summary>
        /// Credentials bổ sung platform-specific.
        /// </summary>
        public Dictionary<string, string>? ExtraCredentials { get; set; }
    }
}
