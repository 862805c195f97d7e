namespace Soldevel.BackEnd.Infrastructures.Services.Ads
{
    /// <summary>Một slot của mẫu khung giờ đã dựng sẵn — chưa gắn vào CampaignGroup nào.</summary>
    public class AdsScheduleTemplateSlot
    {
        /// <summary>
        /// DayOfWeek follows the .NET enum, so Sunday is 0; template order lists Monday first only
        /// by construction, not by enum value.
        /// </summary>
        public DayOfWeek DayOfWeek { get; set; }
        public int StartHour { get; set; }
        public int StartMinute { get; set; }
        /// <summary>
        /// EndHour may be 24 with EndMinute 0 to mean end of day; templates use 24:00 instead of
        /// 23:59 so the whole last minute is covered.
        /// </summary>
        public int EndHour { get; set; }
        public int EndMinute { get; set; }

        /// <summary>null = dùng BidModifier mặc định của mẫu (template.DefaultBidModifier).</summary>
        public decimal? BidModifier { get; set; }
    }

    public class AdsScheduleTemplate
    {
        /// <summary>
        /// Lookup in Find compares Key ignoring case, so keys must stay unique regardless of case.
        /// </summary>
        public string Key { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public string Description { get; set; } = string.Empty;

        /// <summary>BidModifier áp cho mọi slot khi slot không tự khai BidModifier riêng.
        /// Không có giá trị chung riêng biệt — mỗi mẫu tự chọn hệ số phù hợp ý nghĩa của nó.</summary>
        public decimal? DefaultBidModifier { get; set; }

        public List<AdsScheduleTemplateSlot> Slots { get; set; } = new();

        /// <summary>Mẫu Logistics Peak: BidModifier khác nhau giữa các khung giờ (đỉnh buổi sáng lớn hơn
        /// đỉnh buổi chiều). True = BidModifier lấy theo từng slot thay vì DefaultBidModifier.</summary>
        public bool HasPerSlotBidModifier { get; set; }

        /// <summary>Mẫu Always 24/7: nghĩa là XOÁ HẾT khung giờ hiện có trên chiến dịch — Slots trả về rỗng,
        /// KHÔNG tạo thêm 7 slot "cả ngày hàng tuần".</summary>
        public bool ClearsAllSlots { get; set; }

        /// <summary>
        /// Always is 0 for the 24/7 template; OfficeHours is 5, OutsideOfficeHours is 12 (5 days x
        /// 2 + 2 weekend days), LogisticsPeak is 11 (5 x 2 + 1).
        /// </summary>
        public int SlotCount => Slots.Count;
    }

    /// <summary>
    /// Mẫu khung giờ có sẵn (office hours, weekend, ...) để dán vào CampaignGroup, thay vì tự nhập từng
    /// slot lẻ. Phần bù overnight (vd "Outside office hours" = phần bù của giờ hành chính
    /// 08:00–17:30) viết thẳng ra 2 slot: 00:00–08:00 và 17:30–24:00. "Always/24-7" = xoá hết lịch (slot rỗng),
    /// KHÔNG dựng 7 slot cả ngày, xem ClearsAllSlots.
    /// </summary>
    public static class AdsScheduleTemplates
    {
        public const string OfficeHours = "office-hours";
        public const string OutsideOfficeHours = "outside-office-hours";
        public const string Weekend = "weekend";
        public const string Always = "always-24-7";

        /// <summary>Vận tải/thuê xe: hai đỉnh nhu cầu — sáng 06:00–09:00 và chiều 16:00–19:00 các ngày
        /// Thứ Hai–Thứ Sáu — cộng Thứ Bảy sáng 07:00–11:00. BidModifier riêng từng khung.</summary>
        public const string LogisticsPeak = "logistics-peak";

        /// <summary>
        /// Returns null for null, empty or whitespace keys and for unknown keys; callers must
        /// handle null.
        /// </summary>
        public static AdsScheduleTemplate? Find(string key)
        {
            return string.IsNullOrWhiteSpace(key)
                ? null
                : All.FirstOrDefault(x => string.Equals(x.Key, key, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Produces one slot per day with the same window and no BidModifier, so the template
        /// default applies.
        /// </summary>
        private static List<AdsScheduleTemplateSlot> Build(
            IEnumerable<DayOfWeek> days,
            int startHour, int startMinute,
            int endHour, int endMinute)
        {
            return days.Select(day => new AdsScheduleTemplateSlot
            {
                DayOfWeek = day,
                StartHour = startHour,
                StartMinute = startMinute,
                EndHour = endHour,
                EndMinute = endMinute
            }).ToList();
        }

        // Phần bù của giờ hành chính (office hours 08:00–17:30 Mon–Fri) — tách 2 slot/ngày thay vì ghép liên
        // tục 17:30→08:00 hôm sau, dùng 24:00 tường minh cho cuối ngày. Weekend giữ nguyên cả ngày Sat+Sun.
        private static List<AdsScheduleTemplateSlot> BuildOutsideOfficeHours()
        {
            // Each weekday gets two slots because a window cannot wrap past midnight; 17:30 to
            // 08:00 next day is split at the day boundary.
            var slots = new List<AdsScheduleTemplateSlot>();
            foreach (var d in Weekdays)
            {
                slots.Add(new AdsScheduleTemplateSlot { DayOfWeek = d, StartHour = 0, StartMinute = 0, EndHour = 8, EndMinute = 0 });
                slots.Add(new AdsScheduleTemplateSlot { DayOfWeek = d, StartHour = 17, StartMinute = 30, EndHour = 24, EndMinute = 0 });
            }

            // Saturday and Sunday are whole days 00:00 to 24:00, matching the Weekend template.
            slots.AddRange(Build(WeekendDays, 0, 0, 24, 0));
            return slots;
        }

        private static List<AdsScheduleTemplateSlot> BuildLogisticsPeak()
        {
            var slots = new List<AdsScheduleTemplateSlot>();
            foreach (var d in Weekdays)
            {
                // Morning peak 1.3 is +30% and afternoon 1.2 is +20%; these values are repeated in
                // the template Description, so change both together.
                slots.Add(new AdsScheduleTemplateSlot { DayOfWeek = d, StartHour = 6, StartMinute = 0, EndHour = 9, EndMinute = 0, BidModifier = 1.3M });
                slots.Add(new AdsScheduleTemplateSlot { DayOfWeek = d, StartHour = 16, StartMinute = 0, EndHour = 19, EndMinute = 0, BidModifier = 1.2M });
            }

            // Thứ Bảy sáng có đỉnh riêng — không áp dụng cho Chủ Nhật hoặc chiều Thứ Bảy.
            slots.Add(new AdsScheduleTemplateSlot { DayOfWeek = DayOfWeek.Saturday, StartHour = 7, StartMinute = 0, EndHour = 11, EndMinute = 0, BidModifier = 1.1M });
            return slots;
        }

        /// <summary>
        /// Weekdays and WeekendDays are declared after the Build helpers but before All; static
        /// field initializers run in text order, so moving All above these arrays would make Build
        /// see null arrays.
        /// </summary>
        private static readonly DayOfWeek[] Weekdays =
            { DayOfWeek.Monday, DayOfWeek.Tuesday, DayOfWeek.Wednesday, DayOfWeek.Thursday, DayOfWeek.Friday };

        private static readonly DayOfWeek[] WeekendDays = { DayOfWeek.Saturday, DayOfWeek.Sunday };

        /// <summary>
        /// Built once at type initialization; Find searches this list, and entries are mutable
        /// objects shared by every caller.
        /// </summary>
        public static IReadOnlyList<AdsScheduleTemplate> All { get; } = new List<AdsScheduleTemplate>
        {
            new()
            {
                Key = OfficeHours,
                Name = "Giờ hành chính",
                Description = "Thứ Hai–Thứ Sáu 08:00–17:30. Bỏ cuối tuần.",
                DefaultBidModifier = 1.2M,
                Slots = Build(Weekdays, 8, 0, 17, 30)
            },
            new()
            {
                Key = OutsideOfficeHours,
                Name = "Ngoài giờ hành chính",
                Description = "Phần bù của giờ hành chính: Thứ Hai–Thứ Sáu trước 08:00 và sau 17:30, cộng cả Thứ Bảy và Chủ Nhật.",
                DefaultBidModifier = 0.8M,
                Slots = BuildOutsideOfficeHours()
            },
            new()
            {
                Key = Weekend,
                Name = "Cuối tuần",
                Description = "Thứ Bảy và Chủ Nhật cả ngày.",
                DefaultBidModifier = 1.0M,
                Slots = Build(WeekendDays, 0, 0, 24, 0)
            },
            new()
            {
                Key = Always,
                Name = "Cả tuần 24/7",
                Description = "Chạy suốt, không giới hạn khung giờ. Áp mẫu này sẽ XOÁ HẾT khung giờ hiện có — "
                              + "không có khung giờ nào nghĩa là chiến dịch chạy cả tuần 24/7.",
                DefaultBidModifier = null,
                ClearsAllSlots = true,
                Slots = new List<AdsScheduleTemplateSlot>()
            },
            new()
            {
                Key = LogisticsPeak,
                Name = "Giờ cao điểm vận tải",
                Description = "Hai đỉnh đặc thù vận tải: Thứ Hai–Thứ Sáu 06:00–09:00 (+30%) lúc điều xe "
                              + "và 16:00–19:00 (+20%) lúc chốt lịch lấy hàng hôm sau, cộng Thứ Bảy "
                              + "07:00–11:00 (+10%).",
                DefaultBidModifier = null,
                HasPerSlotBidModifier = true,
                Slots = BuildLogisticsPeak()
            }
        };
    }
}
