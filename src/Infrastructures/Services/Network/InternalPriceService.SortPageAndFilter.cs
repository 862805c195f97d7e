/*
 * Sorts and pages a flat list of internal price version items for SmartTable requests, and reads
 * typed values from a JSON predicate object. Sort picks an ordering from the SmartTable sort
 * predicate and direction. Page slices whatever order it receives and fills the SmartTable paging
 * fields. The Read helpers match keys case-insensitively and return null when the key is missing
 * or the value cannot be parsed.
 */
using Lada.Framework.Data;
using Lada.Framework.Data.Domains.Categories;
using Lada.Framework.Data.Domains.Network;
using Lada.Framework.DTO.SmartTable;
using Lada.Framework.Infrastructures.Services.Network;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Network;
using Microsoft.AspNetCore.Hosting;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Caching.Distributed;
using Microsoft.Extensions.Options;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;
using Swashbuckle.AspNetCore.SwaggerGen;
using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Linq.Expressions;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Web;
using System.Xml.XPath;

namespace Soldevel.BackEnd.Infrastructures.Services.Network;

public partial class InternalPriceService : IInternalPriceService
{
    // ===================================================================
    // Helper: اعمال مرتب‌سازی SmartTable روی لیست «تخت» نسخه‌ها
    // ===================================================================
    static System.Collections.Generic.IEnumerable<Soldevel.BackEnd.Infrastructures.DTO.Items.Network.InternalPriceVersionItem> Sort(

        System.Collections.Generic.IEnumerable<Soldevel.BackEnd.Infrastructures.DTO.Items.Network.InternalPriceVersionItem> items,

        Lada.Framework.DTO.SmartTable.Sort sort)

    {

        // A null sort counts as ascending.
        bool desc = sort?.Reverse ?? false;

        // The predicate is trimmed and lower-cased, so " Name " and "NAME" both pick the name
        // ordering. A null, empty or unknown predicate falls to the default ordering, which
        // ignores Reverse.
        return (sort?.Predicate ?? string.Empty).Trim().ToLowerInvariant() switch

        {

            "versioncode" => desc ? items.OrderByDescending(i => i.VersionCode) : items.OrderBy(i => i.VersionCode),

            "name" => desc ? items.OrderByDescending(i => i.Name) : items.OrderBy(i => i.Name),

            "effectivefrom" => desc ? items.OrderByDescending(i => i.EffectiveFrom).ThenByDescending(i => i.Id)

                                                : items.OrderBy(i => i.EffectiveFrom).ThenBy(i => i.Id),

            "displaystatus" or "status" => desc ? items.OrderByDescending(i => i.DisplayStatus)

                                                   : items.OrderBy(i => i.DisplayStatus),

            "createdtime" => desc ? items.OrderByDescending(i => i.CreatedTime) : items.OrderBy(i => i.CreatedTime),

            "updatedtime" => desc ? items.OrderByDescending(i => i.UpdatedTime) : items.OrderBy(i => i.UpdatedTime),

            // پیش‌فرض: مثل قبل (Kind، مؤثر از، Id)

            _ => items.OrderBy(i => i.Kind).ThenByDescending(i => i.EffectiveFrom).ThenByDescending(i => i.Id),

        };

    }

    // صفحه‌بندی لیست تخت + برگرداندن همان نتیجهٔ استاندارد SmartTable

    static Lada.Framework.DTO.SmartTable.SmartTableResult<Soldevel.BackEnd.Infrastructures.DTO.Items.Network.InternalPriceVersionItem> Page(

        System.Collections.Generic.List<Soldevel.BackEnd.Infrastructures.DTO.Items.Network.InternalPriceVersionItem> all,

        int pageIndex, int pageSize)

    {

        // Uses Count, which is why a List is taken rather than any sequence.
        int total = all.Count;

        // pageIndex is 1-based: with pageIndex 3 and pageSize 10, skip is 20 and the page holds
        // items 21 to 30.
        int skip = (pageIndex - 1) * pageSize;

        // Division is done in double so that Ceiling counts a partial last page: 25 items at size
        // 10 give 3 pages, and 0 items give 0 pages.
        int pages = (int)Math.Ceiling(total / (double)pageSize);

        // From and To are 1-based and inclusive, and To is clipped to the total. For 25 items,
        // page 3 at size 10 gives From 21 and To 25. An empty list gives From 0.
        return new Lada.Framework.DTO.SmartTable.SmartTableResult<Soldevel.BackEnd.Infrastructures.DTO.Items.Network.InternalPriceVersionItem>

        {

            Items = all.Skip(skip).Take(pageSize).ToList(),

            TotalRecord = total,

            NumberOfPages = pages,

            From = total == 0 ? 0 : skip + 1,

            To = Math.Min(skip + pageSize, total),

            LastPage = pages,

        };

    }
    // ---------- helpers: برداشتن مقدار از predicate ----------
    static int? ReadInt(Newtonsoft.Json.Linq.JObject predicate, string key)
    {
        // A null predicate or a missing key returns null, the default of int?.
        if (predicate == null || !predicate.TryGetValue(key, StringComparison.OrdinalIgnoreCase, out var t)) return default;
        // The token's text is parsed as an integer with the invariant culture: "12" gives 12,
        // while "12.5" or "abc" give null.
        return int.TryParse(t?.ToString(), System.Globalization.NumberStyles.Integer,
            System.Globalization.CultureInfo.InvariantCulture, out var v) ? v : default(int?);
    }
    static string ReadString(Newtonsoft.Json.Linq.JObject predicate, string key)
    {
        // The key lookup ignores case, as in ReadInt.
        if (predicate == null || !predicate.TryGetValue(key, StringComparison.OrdinalIgnoreCase, out var t)) return null;
        var s = t?.ToString();
        // Empty or whitespace-only values are treated as absent.
        return string.IsNullOrWhiteSpace(s) ? null : s;
    }
    static DateTime? ReadDate(Newtonsoft.Json.Linq.JObject predicate, string key)
    {
        // Reuses ReadString, so a missing key or a blank value gives null before any parsing.
        var s = ReadString(predicate, key);
        // Parsing uses the invariant culture and tolerates surrounding whitespace. Only the date
        // part is kept, so a value with a time of day becomes midnight of that day.
        return s != null && DateTime.TryParse(s, System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.AllowWhiteSpaces, out var v) ? v.Date : default(DateTime?);
    }

}
