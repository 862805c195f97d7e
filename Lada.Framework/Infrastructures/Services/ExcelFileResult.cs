using Lada.Framework.DTO;

namespace Lada.Framework.Infrastructures.Services;

/// <summary>Where a saved workbook went: its path on disk, its file name, size and download address.</summary>
public class ExcelFileResult : BaseResult
{
    public string FilePath { get; set; } = string.Empty;
    public string SavedFileName { get; set; } = string.Empty;
    public string FileUrl { get; set; } = string.Empty;
    public long FileSize { get; set; }
}
