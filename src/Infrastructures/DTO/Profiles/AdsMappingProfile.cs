/*
 * Configures AutoMapper conversions for the ads module. Most maps turn domain entities
 * (connections, accounts, campaigns, groups, schedules, creatives, ads, keywords, daily metrics
 * and sync logs) into display items, and one map copies an edit model onto a connection entity.
 * Enum members become text through EnumHelper.GetDescription, related names are read null-safely,
 * and child counts skip soft-deleted rows. The static helpers below do the string work the maps
 * call for: masking secrets, parsing JSON text arrays, and producing Vietnamese labels for days,
 * time ranges, bid adjustments, approval states, keywords and CPC bids. The helpers keep no state,
 * so the maps can call them in any order.
 */
using AutoMapper;
using Lada.Framework.Data.Domains.Ads;
using Lada.Framework.Data.Enums;
using Lada.Framework.Infrastructures.Helpers;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Ads;
using Soldevel.BackEnd.Infrastructures.DTO.Models.Ads;

namespace Soldevel.BackEnd.Infrastructures.DTO.Profiles
{
    /// <summary>
    /// All maps are registered in the constructor, and the helpers are static so the MapFrom
    /// expressions can call them without an instance.
    /// </summary>
    public class AdsMappingProfile : Profile
    {
        /// <summary>
        /// Each enum value is cast to Enum before it is passed to EnumHelper.GetDescription. The
        /// item maps name only the members that need conversion, and AutoMapper copies other
        /// members with matching names by convention. In the model-to-connection map, every ignored
        /// member is left unwritten, so mapping a model onto an existing entity keeps its id,
        /// status, secrets, tokens, sync fields, accounts, audit fields and IsDeleted. Metrics on
        /// ad and keyword items, and AdsConnectionName on sync log items, are ignored and stay at
        /// their defaults. A creative with no Platform gets a fixed shared label instead of an enum
        /// description.
        /// </summary>
        public AdsMappingProfile()
        {
            // === Item: AdsConnection → AdsConnectionItem ===
            CreateMap<AdsConnection, AdsConnectionItem>()
                .ForMember(dest => dest.PlatformStr, opt => opt.MapFrom(src => EnumHelper.GetDescription((Enum)src.Platform)))
                .ForMember(dest => dest.StatusStr, opt => opt.MapFrom(src => EnumHelper.GetDescription((Enum)src.Status)))
                .ForMember(dest => dest.AccountCount, opt => opt.MapFrom(src => src.Accounts.Count(a => !a.IsDeleted)))
                .ForMember(dest => dest.MaskedClientSecret, opt => opt.MapFrom(src => MaskSecret(src.ClientSecret)))
                .ForMember(dest => dest.MaskedDeveloperToken, opt => opt.MapFrom(src => MaskSecret(src.DeveloperToken)))
                .ForMember(dest => dest.HasRefreshToken, opt => opt.MapFrom(src => !string.IsNullOrEmpty(src.RefreshToken)));

            // === Model → AdsConnection ===
            CreateMap<AdsConnectionModel, AdsConnection>()
                .ForMember(dest => dest.Id, opt => opt.Ignore())
                .ForMember(dest => dest.Status, opt => opt.Ignore())
                .ForMember(dest => dest.ClientSecret, opt => opt.Ignore())
                .ForMember(dest => dest.DeveloperToken, opt => opt.Ignore())
                .ForMember(dest => dest.CredentialPayloadJson, opt => opt.Ignore())
                .ForMember(dest => dest.AccessToken, opt => opt.Ignore())
                .ForMember(dest => dest.RefreshToken, opt => opt.Ignore())
                .ForMember(dest => dest.AccessTokenExpiresAt, opt => opt.Ignore())
                .ForMember(dest => dest.LastSyncedAt, opt => opt.Ignore())
                .ForMember(dest => dest.LastErrorMessage, opt => opt.Ignore())
                .ForMember(dest => dest.Accounts, opt => opt.Ignore())
                .ForMember(dest => dest.CreatedTime, opt => opt.Ignore())
                .ForMember(dest => dest.UpdatedTime, opt => opt.Ignore())
                .ForMember(dest => dest.CreatedBy, opt => opt.Ignore())
                .ForMember(dest => dest.CreatedByUserName, opt => opt.Ignore())
                .ForMember(dest => dest.UpdatedBy, opt => opt.Ignore())
                .ForMember(dest => dest.UpdatedByUserName, opt => opt.Ignore())
                .ForMember(dest => dest.IsDeleted, opt => opt.Ignore());

            // === Item: AdsAccount → AdsAccountItem ===
            CreateMap<AdsAccount, AdsAccountItem>()
                .ForMember(dest => dest.PlatformStr, opt => opt.MapFrom(src => EnumHelper.GetDescription((Enum)src.Platform)))
                .ForMember(dest => dest.StatusStr, opt => opt.MapFrom(src => EnumHelper.GetDescription((Enum)src.Status)))
                .ForMember(dest => dest.AdsConnectionName, opt => opt.MapFrom(src => src.AdsConnection != null ? src.AdsConnection.Name : null));

            // === Item: AdsCampaign → AdsCampaignItem ===
            CreateMap<AdsCampaign, AdsCampaignItem>()
                .ForMember(dest => dest.PlatformStr, opt => opt.MapFrom(src => EnumHelper.GetDescription((Enum)src.Platform)))
                .ForMember(dest => dest.StatusStr, opt => opt.MapFrom(src => EnumHelper.GetDescription((Enum)src.Status)))
                .ForMember(dest => dest.SyncStatusStr, opt => opt.MapFrom(src => EnumHelper.GetDescription((Enum)src.SyncStatus)))
                .ForMember(dest => dest.ObjectiveStr, opt => opt.MapFrom(src => EnumHelper.GetDescription((Enum)src.Objective)))
                .ForMember(dest => dest.BudgetTypeStr, opt => opt.MapFrom(src => EnumHelper.GetDescription((Enum)src.BudgetType)))
                .ForMember(dest => dest.AdsAccountName, opt => opt.MapFrom(src => src.AdsAccount != null ? src.AdsAccount.Name : null))
                .ForMember(dest => dest.GroupCount, opt => opt.MapFrom(src => src.Groups.Count(g => !g.IsDeleted)));

            // === Item: AdsGroup → AdsGroupItem ===
            CreateMap<AdsGroup, AdsGroupItem>()
                .ForMember(dest => dest.StatusStr, opt => opt.MapFrom(src => EnumHelper.GetDescription((Enum)src.Status)))
                .ForMember(dest => dest.SyncStatusStr, opt => opt.MapFrom(src => EnumHelper.GetDescription((Enum)src.SyncStatus)));

            // === Item: AdsSchedule → AdsScheduleItem ===
            CreateMap<AdsSchedule, AdsScheduleItem>()
                .ForMember(dest => dest.StatusStr, opt => opt.MapFrom(src => EnumHelper.GetDescription((Enum)src.Status)))
                .ForMember(dest => dest.SyncStatusStr, opt => opt.MapFrom(src => EnumHelper.GetDescription((Enum)src.SyncStatus)))
                .ForMember(dest => dest.DayOfWeekStr, opt => opt.MapFrom(src => FormatDayOfWeek(src.DayOfWeek)))
                .ForMember(dest => dest.TimeRangeStr, opt => opt.MapFrom(src => FormatTimeRange(src.StartHour, src.StartMinute, src.EndHour, src.EndMinute)))
                .ForMember(dest => dest.BidModifierPercentStr, opt => opt.MapFrom(src => FormatBidModifierPercent(src.BidModifier)));

            // === Item: AdsCreative → AdsCreativeItem ===
            CreateMap<AdsCreative, AdsCreativeItem>()
                .ForMember(dest => dest.PlatformStr, opt => opt.MapFrom(src => src.Platform.HasValue
                    ? EnumHelper.GetDescription((Enum)src.Platform.Value)
                    : "Dùng chung"))
                .ForMember(dest => dest.StatusStr, opt => opt.MapFrom(src => EnumHelper.GetDescription((Enum)src.Status)))
                .ForMember(dest => dest.Headlines, opt => opt.MapFrom(src => ParseTexts(src.HeadlinesJson)))
                .ForMember(dest => dest.Descriptions, opt => opt.MapFrom(src => ParseTexts(src.DescriptionsJson)))
                .ForMember(dest => dest.UsageCount, opt => opt.MapFrom(src => src.Items.Count(i => !i.IsDeleted)));

            // === Item: AdsItem → AdsAdItem (quảng cáo) ===
            CreateMap<AdsItem, AdsAdItem>()
                .ForMember(dest => dest.StatusStr, opt => opt.MapFrom(src => EnumHelper.GetDescription((Enum)src.Status)))
                .ForMember(dest => dest.SyncStatusStr, opt => opt.MapFrom(src => EnumHelper.GetDescription((Enum)src.SyncStatus)))
                .ForMember(dest => dest.ApprovalStatusStr, opt => opt.MapFrom(src => FormatApprovalStatus(src.ApprovalStatus)))
                .ForMember(dest => dest.AdsGroupName, opt => opt.MapFrom(src => src.AdsGroup != null ? src.AdsGroup.Name : null))
                .ForMember(dest => dest.AdsCreativeName, opt => opt.MapFrom(src => src.AdsCreative != null ? src.AdsCreative.Name : null))
                .ForMember(dest => dest.IsManagedByLada, opt => opt.MapFrom(src => src.AdsCreativeId.HasValue))
                .ForMember(dest => dest.Metrics, opt => opt.Ignore());

            // === Item: AdsKeyword → AdsKeywordItem ===
            CreateMap<AdsKeyword, AdsKeywordItem>()
                .ForMember(dest => dest.LevelStr, opt => opt.MapFrom(src => EnumHelper.GetDescription((Enum)src.Level)))
                .ForMember(dest => dest.MatchTypeStr, opt => opt.MapFrom(src => EnumHelper.GetDescription((Enum)src.MatchType)))
                .ForMember(dest => dest.StatusStr, opt => opt.MapFrom(src => EnumHelper.GetDescription((Enum)src.Status)))
                .ForMember(dest => dest.SyncStatusStr, opt => opt.MapFrom(src => EnumHelper.GetDescription((Enum)src.SyncStatus)))
                .ForMember(dest => dest.KindStr, opt => opt.MapFrom(src => src.IsNegative ? "Phủ định" : "Nhắm mục tiêu"))
                .ForMember(dest => dest.DisplayText, opt => opt.MapFrom(src => FormatKeywordDisplayText(src.Text, src.MatchType)))
                .ForMember(dest => dest.CpcBidStr, opt => opt.MapFrom(src => FormatCpcBid(src.CpcBid)))
                .ForMember(dest => dest.AdsCampaignName, opt => opt.MapFrom(src => src.AdsCampaign != null ? src.AdsCampaign.Name : null))
                .ForMember(dest => dest.AdsGroupName, opt => opt.MapFrom(src => src.AdsGroup != null ? src.AdsGroup.Name : null))
                .ForMember(dest => dest.Metrics, opt => opt.Ignore());

            // === Item: AdsMetricDaily → AdsMetricDailyItem ===
            CreateMap<AdsMetricDaily, AdsMetricDailyItem>()
                .ForMember(dest => dest.LevelStr, opt => opt.MapFrom(src => EnumHelper.GetDescription((Enum)src.Level)));

            // === Item: AdsSyncLog → AdsSyncLogItem ===
            CreateMap<AdsSyncLog, AdsSyncLogItem>()
                .ForMember(dest => dest.PlatformStr, opt => opt.MapFrom(src => EnumHelper.GetDescription((Enum)src.Platform)))
                .ForMember(dest => dest.DirectionStr, opt => opt.MapFrom(src => EnumHelper.GetDescription((Enum)src.Direction)))
                .ForMember(dest => dest.EntityLevelStr, opt => opt.MapFrom(src => src.EntityLevel.HasValue
                    ? EnumHelper.GetDescription((Enum)src.EntityLevel.Value)
                    : null))
                .ForMember(dest => dest.AdsConnectionName, opt => opt.Ignore());
        }

        /// <summary>Ẩn phần giữa chuỗi bí mật, chỉ giữ 4 ký tự đầu và cuối.</summary>
        private static string MaskSecret(string value)
        {
            // Null or empty input gives null rather than a mask, so the item shows no value for an
            // unset secret.
            if (string.IsNullOrEmpty(value)) return null;
            // Secrets of 8 characters or fewer are fully hidden. Keeping 4 characters at each end
            // would reveal all or most of a short value.
            if (value.Length <= 8) return "***";
            // For example, the 12-character secret "ABCD1234WXYZ" becomes "ABCD***WXYZ". A
            // 9-character secret keeps 8 characters and hides only the middle one. The mask is
            // three asterisks whatever the hidden length.
            return value.Substring(0, 4) + "***" + value.Substring(value.Length - 4);
        }

        /// <summary>
        /// Turns a JSON array of strings, as held in HeadlinesJson and DescriptionsJson, into a
        /// list; it never returns null.
        /// </summary>
        internal static List<string> ParseTexts(string json)
        {
            if (string.IsNullOrWhiteSpace(json))
                return new List<string>();
            try
            {
                // A literal JSON null deserializes to null, so it falls back to an empty list; for
                // example, ["A","B"] gives two entries.
                return Newtonsoft.Json.JsonConvert.DeserializeObject<List<string>>(json) ?? new List<string>();
            }
            catch
            {
                // Malformed JSON, or a value that can't be read as a string array, is swallowed
                // and yields an empty list, so one bad creative doesn't fail the whole mapping.
                return new List<string>();
            }
        }

        /// <summary>Đổi DayOfWeek enum sang nhãn tiếng Việt.</summary>
        internal static string FormatDayOfWeek(DayOfWeek dayOfWeek)
        {
            // Sunday falls through to the discard arm, as does any integer cast to DayOfWeek
            // outside the defined values.
            return dayOfWeek switch
            {
                DayOfWeek.Monday => "Thứ Hai",
                DayOfWeek.Tuesday => "Thứ Ba",
                DayOfWeek.Wednesday => "Thứ Tư",
                DayOfWeek.Thursday => "Thứ Năm",
                DayOfWeek.Friday => "Thứ Sáu",
                DayOfWeek.Saturday => "Thứ Bảy",
                _ => "Chủ Nhật"
            };
        }

        /// <summary>Khung giờ dạng "HH:mm – HH:mm".</summary>
        internal static string FormatTimeRange(int startHour, int startMinute, int endHour, int endMinute)
        {
            // No range check is made, and D2 pads single digits, so (9, 5, 17, 30) gives "09:05 –
            // 17:30".
            return $"{startHour:D2}:{startMinute:D2} – {endHour:D2}:{endMinute:D2}";
        }

        /// <summary>Tỷ lệ điểu chỉnh hiển thị — vd: 90% → "-10%", 130% → "+30%".</summary>
        internal static string FormatBidModifierPercent(decimal? bidModifier)
        {
            if (!bidModifier.HasValue) return "—";
            // The modifier is a multiplier where 1 means no change: 0.9 gives -10 and 1.3 gives
            // 30.
            var adjustment = (bidModifier.Value - 1m) * 100m;
            // Midpoints round away from zero: 1.005 gives 0.5 and then 1, while 0.995 gives -1.
            var rounded = Math.Round(adjustment, 0, MidpointRounding.AwayFromZero);
            // Anything that rounds to zero, such as 1.004, shows as plain 0% with no sign.
            if (rounded == 0m) return "0%";
            // Only positive values need an explicit plus sign; the format string already writes
            // the minus for negatives and drops decimal places.
            return rounded > 0 ? $"+{rounded:0}%" : $"{rounded:0}%";
        }

        /// <summary>Trạng thái kiểm duyệt từ nền tảng (Google enum / Meta effective_status) sang tiếng Việt.</summary>
        internal static string FormatApprovalStatus(string approvalStatus)
        {
            // A null, empty or whitespace status shows a dash.
            if (string.IsNullOrWhiteSpace(approvalStatus))
                return "—";

            // Matching ignores case and surrounding spaces, so " approved " matches. Unknown codes
            // are returned as received, untrimmed.
            return approvalStatus.Trim().ToUpperInvariant() switch
            {
                "APPROVED" => "Đã duyệt",
                "APPROVED_LIMITED" => "Duyệt có giới hạn",
                "AREA_OF_INTEREST_ONLY" => "Chỉ hiện ngoài vùng nhắm",
                "DISAPPROVED" => "Bị từ chối",
                "UNDER_REVIEW" => "Đang xét duyệt",
                "ELIGIBLE" => "Đủ điều kiện",
                "PENDING_REVIEW" => "Chờ xét duyệt",
                "UNSPECIFIED" or "UNKNOWN" => "Nền tảng không cho biết",
                _ => approvalStatus
            };
        }

        /// <summary>Từ khóa hiển thị theo kiểu khớp: [chính xác], "cụm từ", còn lại để nguyên.</summary>
        internal static string FormatKeywordDisplayText(string text, AdsKeywordMatchType matchType)
        {
            // Null text is treated as empty, and surrounding whitespace is removed before
            // wrapping.
            var trimmed = (text ?? string.Empty).Trim();
            // Empty text returns empty for every match type, so no bare brackets or empty quote
            // pair is shown.
            if (trimmed.Length == 0) return string.Empty;

            // For example, shoes becomes [shoes] for Exact and is wrapped in double quotes for
            // Phrase; any other match type leaves it bare.
            return matchType switch
            {
                AdsKeywordMatchType.Exact => "[" + trimmed + "]",
                AdsKeywordMatchType.Phrase => "\"" + trimmed + "\"",
                _ => trimmed
            };
        }

        /// <summary>Giá thầu CPC; không đặt thì dùng giá của nhóm.</summary>
        internal static string FormatCpcBid(decimal? cpcBid)
        {
            if (!cpcBid.HasValue) return "theo nhóm";
            // The current culture's separators are used, and up to four decimals are kept without
            // trailing zeros. So 1234.5 gives "1,234.5" under an English culture, and 0.00001
            // gives "0".
            return cpcBid.Value.ToString("#,##0.####");
        }
    }
}
