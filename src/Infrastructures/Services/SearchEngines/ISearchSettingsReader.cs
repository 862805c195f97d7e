using System.Threading.Tasks;

namespace Soldevel.BackEnd.Infrastructures.Services.SearchEngines;

/// <summary>
/// Đọc cấu hình kết nối công cụ tìm kiếm.
/// </summary>
public interface ISearchSettingsReader
{
    /// <summary>Build toàn bộ <see cref="SearchSettings"/>.</summary>
    Task<SearchSettings> ReadAsync();
}
