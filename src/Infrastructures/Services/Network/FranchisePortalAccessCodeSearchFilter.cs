/*
 * Turns a smart-table search payload into a filter object, then narrows and orders a query of
 * portal access codes. From reads the predicate fields and drops unrecognized status or
 * price-scope values to null, so they add no condition. Apply adds one Where per set field, in
 * this order: price scope, keyword, state, province, then created-time range, all combined with
 * AND. State conditions are measured against the caller-supplied now, not the clock. Sort does not
 * read the filter's fields and can be chained after Apply.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using Lada.Framework.Data.Domains.Network;
using Lada.Framework.DTO.SmartTable;
using Lada.Framework.Infrastructures.Services.Network;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Soldevel.BackEnd.Infrastructures.Services.Network
{
    /// <summary>
    /// Bộ lọc + sắp xếp cho bảng mã KHLĐ. Mọi điều kiện đẩy lên SQL, đúng loại lọc (list / select / date).
    /// Trạng thái, thời gian hiệu lực tính từ <c>now</c>; lọc tỉnh khớp danh sách mã trong chuỗi.
    /// </summary>
    public sealed class FranchisePortalAccessCodeSearchFilter
    {
        /// <summary>
        /// From keeps only these two lower-cased values, and Apply's switch matches only them;
        /// anything else leaves PriceScope null.
        /// </summary>
        public const string PriceScopeNone = "none";
        public const string PriceScopeBelow = "below";

        public string Keyword { get; init; }
        /// <summary>active | expiring | expired | revoked.</summary>
        public string State { get; init; }
        public string ProvinceCode { get; init; }
        /// <summary>none — chưa có giá cho xã nào; below — có giá nhưng số xã dưới ngưỡng bậc thấp nhất.</summary>
        public string PriceScope { get; init; }
        /// <summary>CreatedTime từ ngày (giờ Việt Nam).</summary>
        public DateTime? FromDate { get; init; }
        /// <summary>CreatedTime đến hết ngày (giờ Việt Nam).</summary>
        public DateTime? ToDate { get; init; }

        /// <summary>
        /// A fixed UTC+7 offset turns the date-only FromDate and ToDate into instants.
        /// </summary>
        private static readonly TimeSpan VietnamOffset = TimeSpan.FromHours(7);
        /// <summary>
        /// Anchored and using +, so an empty string fails and only all-digit strings pass.
        /// </summary>
        private static readonly Regex DigitsRegex = new(@"^\d+$", RegexOptions.Compiled);
        /// <summary>
        /// Strips whitespace, dots, hyphens and parentheses, so "090 123-4567" becomes
        /// "0901234567".
        /// </summary>
        private static readonly Regex PhoneSeparatorRegex = new(@"[\s.\-()]", RegexOptions.Compiled);

        public static FranchisePortalAccessCodeSearchFilter From(SmartTableParam param)
        {
            var search = param?.Search?.PredicateObject;
            // A null param or predicate object gives a filter with every field null, and Apply
            // then returns the query unchanged.
            if (search == null) return new FranchisePortalAccessCodeSearchFilter();
            // The status is kept only if its lower-cased form is a key of Labels; Apply itself
            // recognizes just the four literals in its switch.
            var status = FranchiseLeadSearchFilter.String(search, "status")?.ToLowerInvariant();
            var priceScope = FranchiseLeadSearchFilter.String(search, "priceScope")?.ToLowerInvariant();
            return new FranchisePortalAccessCodeSearchFilter
            {
                Keyword = FranchiseLeadSearchFilter.String(search, "globalSearch"),
                State = status != null && FranchisePortalAccessCodeStates.Labels.ContainsKey(status) ? status : null,
                ProvinceCode = FranchiseLeadSearchFilter.String(search, "provinceCode"),
                PriceScope = priceScope == PriceScopeNone || priceScope == PriceScopeBelow ? priceScope : null,
                FromDate = FranchiseLeadSearchFilter.Date(search, "fromDate"),
                ToDate = FranchiseLeadSearchFilter.Date(search, "toDate"),
            };
        }

        public IQueryable<FranchisePortalAccessCode> Apply(
            IQueryable<FranchisePortalAccessCode> query,
            DateTimeOffset now,
            IFranchisePortalCodeHasher codeHasher,
            IQueryable<FranchisePortalAccessPriceItem> priceItems,
            int? entryTierMinWards)
        {
            switch (PriceScope)
            {
                case PriceScopeNone:
                    // Price items whose WardId is null do not count, so a code whose only items
                    // lack a ward still matches "none".
                    query = query.Where(x => !priceItems.Any(p => p.AccessCodeId == x.Id && p.WardId != null));
                    break;
                case PriceScopeBelow:
                    // When the tier minimum is null it becomes 0, and Count < 0 is never true, so
                    // "below" returns no rows. With min 5, a code with 3 ward prices matches and
                    // one with 5 does not.
                    var min = entryTierMinWards ?? 0;
                    query = query.Where(x =>
                        priceItems.Any(p => p.AccessCodeId == x.Id && p.WardId != null)
                        && priceItems.Count(p => p.AccessCodeId == x.Id && p.WardId != null) < min);
                    break;
            }
            if (!string.IsNullOrEmpty(Keyword))
            {
                var phoneDigits = PhoneSeparatorRegex.Replace(Keyword, string.Empty);
                var normalized = FranchisePortalAccessRules.Normalize(Keyword);
                // A complete code is matched only by hash equality. When the hasher is not
                // configured, Where(x => false) returns nothing instead of skipping the filter.
                if (FranchisePortalAccessRules.IsWellFormed(Keyword))
                {
                    var codeHash = codeHasher.IsConfigured ? codeHasher.Hash(Keyword) : null;
                    query = codeHash == null ? query.Where(x => false) : query.Where(x => x.CodeHash == codeHash);
                }
                else
                {
                    // A partly typed code matches by prefix on the stored CodePrefix.
                    var codePrefix = CodePrefixOf(normalized);
                    if (codePrefix != null)
                    {
                        query = query.Where(x => x.CodePrefix.StartsWith(codePrefix));
                    }
                    else if (DigitsRegex.IsMatch(phoneDigits))
                    {
                        query = query.Where(x => x.CustomerPhone != null && x.CustomerPhone.Contains(phoneDigits));
                    }
                    else
                    {
                        // Otherwise the raw keyword is searched in the name or the phone.
                        query = query.Where(x => x.CustomerName.Contains(Keyword)
                            || (x.CustomerPhone != null && x.CustomerPhone.Contains(Keyword)));
                    }
                }
            }
            switch (State)
            {
                case "active":
                    // Active requires an unexpired code. Expired means the status is still Active
                    // but ExpiresAt <= now, and revoked ignores expiry.
                    query = query.Where(x => x.Status == AccessCodeStatus.Active && x.ExpiresAt > now);
                    break;
                case "expiring":
                    // Expiring is the part of active within two days. With now at 10:00, a code
                    // expiring two days later at exactly 10:00 still matches because the
                    // comparison is <=.
                    var soon = now.AddDays(2);
                    query = query.Where(x => x.Status == AccessCodeStatus.Active && x.ExpiresAt > now && x.ExpiresAt <= soon);
                    break;
                case "expired":
                    query = query.Where(x => x.Status == AccessCodeStatus.Active && x.ExpiresAt <= now);
                    break;
                case "revoked":
                    query = query.Where(x => x.Status == AccessCodeStatus.Revoked);
                    break;
            }
            if (!string.IsNullOrEmpty(ProvinceCode))
            {
                // Commas wrap both sides so whole codes match: "01,79" becomes ",01,79,", which
                // contains ",79," but not ",7,".
                var needle = "," + ProvinceCode + ",";
                query = query.Where(x => x.ProvinceCodes != null && ("," + x.ProvinceCodes + ",").Contains(needle));
            }
            if (FromDate.HasValue)
            {
                // Starts at 00:00 +07:00 on FromDate; any time-of-day part of the input is
                // dropped.
                var from = new DateTimeOffset(FromDate.Value.Date, VietnamOffset);
                query = query.Where(x => x.CreatedTime >= from);
            }
            if (ToDate.HasValue)
            {
                // Uses the next midnight as an exclusive bound, so every record created on the
                // ToDate day is included.
                var toExclusive = new DateTimeOffset(ToDate.Value.Date.AddDays(1), VietnamOffset);
                query = query.Where(x => x.CreatedTime < toExclusive);
            }
            return query;
        }

        /// <summary>Prefix SQL LIKE (NQ001, NQ00016...) theo mã đang gõ.</summary>
        private static string CodePrefixOf(string normalized)
        {
            // Characters outside this alphabet make the keyword fall through to the phone or name
            // search.
            const string alphabet = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";
            if (!normalized.StartsWith("NQ", StringComparison.Ordinal)) return null;
            var typed = normalized.Substring("NQ".Length);
            // Only 1 to 7 characters after "NQ" form a prefix. The result is capped at 4, so
            // "NQAB7KX" gives "AB7K".
            if (typed.Length == 0 || typed.Length >= 8) return null;
            if (!typed.All(c => alphabet.Contains(c))) return null;
            return typed.Length <= 4 ? typed : typed.Substring(0, 4);
        }

        public static IQueryable<FranchisePortalAccessCode> Sort(IQueryable<FranchisePortalAccessCode> query, SmartTableParam param)
        {
            // When param or Sort is null, reverse defaults to true, which means descending order.
            var reverse = param?.Sort?.Reverse ?? true;
            // An unknown predicate sorts by CreatedTime descending whatever reverse says. Id
            // breaks ties so that pages stay stable.
            var ordered = (param?.Sort?.Predicate ?? string.Empty).ToLowerInvariant() switch
            {
                "expiresat" => reverse
                    ? query.OrderByDescending(x => x.ExpiresAt).ThenByDescending(x => x.Id)
                    : query.OrderBy(x => x.ExpiresAt).ThenBy(x => x.Id),
                "customername" => reverse
                    ? query.OrderByDescending(x => x.CustomerName).ThenByDescending(x => x.Id)
                    : query.OrderBy(x => x.CustomerName).ThenBy(x => x.Id),
                "lastaccessat" => reverse
                    ? query.OrderByDescending(x => x.LastAccessAt).ThenByDescending(x => x.Id)
                    : query.OrderBy(x => x.LastAccessAt).ThenBy(x => x.Id),
                "createdtime" => reverse
                    ? query.OrderByDescending(x => x.CreatedTime).ThenByDescending(x => x.Id)
                    : query.OrderBy(x => x.CreatedTime).ThenBy(x => x.Id),
                _ => query.OrderByDescending(x => x.CreatedTime).ThenByDescending(x => x.Id),
            };
            return ordered;
        }
    }
}
