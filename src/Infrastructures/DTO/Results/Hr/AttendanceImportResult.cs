using Lada.Framework.DTO;

namespace Soldevel.BackEnd.Infrastructures.DTO.Results.Hr;

/// <summary>
/// Outcome of an attendance import: rows read, saved, skipped (missing or unreadable input) and
/// refused (duplicate day or overlapping shift), with one message a problem row.
/// </summary>
public class AttendanceImportResult : BaseResult
{
    public int TotalRows { get; set; }
    public int ProcessedRows { get; set; }
    public int SkippedRows { get; set; }
    public int ErrorRows { get; set; }
    public List<string> ErrorMessages { get; set; } = new();
}
