using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Lada.Framework.DTO.SmartTable;
using Lada.Framework.Data.Enums;
using Soldevel.BackEnd.Infrastructures.DTO.Models.SearchEngines;

namespace Soldevel.BackEnd.Infrastructures.Services.SearchEngines;

/// <summary>
/// Dashboard theo dõi Google + Bing Search.
/// </summary>
public interface ISearchConsoleDashboardService
{
    /// <summary>
    /// Tìm kiếm danh sách URL.
    /// </summary>
    Task<SmartTableResult<SearchUrlStatusItem>> SearchAsync(SmartTableParam param);

    /// <summary>Chỉ số tổng quan.</summary>
    Task<SearchConsoleSummaryModel> GetSummaryAsync(SearchEngine engine);

    /// <summary>Trạng thái sitemap để hiển thị nhanh.</summary>
    Task<SearchSitemapStatusModel?> GetSitemapStatusAsync(SearchEngine engine);

    /// <summary>Nhật ký gần nhất dành cho chẩn đoán Search Console.</summary>
    Task<List<SearchApiLogItem>> GetApiLogsAsync(SearchEngine engine, int take);

    /// <summary>Chi tiết 1 URL.</summary>
    Task<SearchUrlStatusItem?> GetItemAsync(Guid searchUrlId, SearchEngine engine);
}
