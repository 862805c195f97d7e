/*
 * Holds crawler visit statistics. BotVisitSummaryModel carries the date range, the data-state
 * fields and the totals, and breaks the same hits down per bot in TheoBot and per day in TheoNgay.
 * BotVisitPathItem gives a per-path view with the last status code and sitemap presence, and it is
 * not nested in the summary. Hit counters are long, so large totals do not overflow an int.
 */
using System.Collections.Generic;
using System;

namespace Soldevel.BackEnd.Infrastructures.DTO.Models.SearchEngines;

public class BotVisitSummaryModel
{
    public int Days { get; set; }

    public DateOnly? TuNgay { get; set; }

    public DateOnly? DenNgay { get; set; }

    public DateOnly? NgayCoSoSomNhat { get; set; }

    public DateOnly? NgayCoSoMoiNhat { get; set; }

    public int SoNgayTre { get; set; }

    public bool DangBat { get; set; }

    public int SoNgayGiuDuLieu { get; set; }

    public BotVisitDataState TrangThai { get; set; }
    public string GiaiThich { get; set; } = string.Empty;

    public int SoNgayCoSo { get; set; }

    public long Hits { get; set; }

    public long HitsOk { get; set; }

    public long HitsError { get; set; }

    public int SoBot { get; set; }

    public int SoDuongDan { get; set; }

    public bool CoDongGopTran { get; set; }

    public List<BotVisitBotItem> TheoBot { get; set; } = new();

    public List<BotVisitDayItem> TheoNgay { get; set; } = new();
}

public class BotVisitBotItem
{
    public string Bot { get; set; } = string.Empty;

    public long Hits { get; set; }

    public long HitsOk { get; set; }

    public long HitsError { get; set; }

    public int SoDuongDan { get; set; }

    public DateTimeOffset? LanCuoi { get; set; }
}

public class BotVisitDayItem
{
    public DateOnly Date { get; set; }

    public long Hits { get; set; }

    public long HitsError { get; set; }
}

public class BotVisitPathItem
{
    public string Path { get; set; } = string.Empty;

    public long Hits { get; set; }

    public long HitsOk { get; set; }

    public long HitsError { get; set; }

    public int LastStatusCode { get; set; }

    public DateTimeOffset? LanCuoi { get; set; }

    public int SoBot { get; set; }

    public bool CoTrongTonKho { get; set; }

    /// <summary>
    /// Nullable, so an unknown sitemap state stays distinct from a definite false.
    /// </summary>
    public bool? InSitemap { get; set; }
}
