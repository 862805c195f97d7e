namespace Soldevel.BackEnd.Infrastructures.DTO.Models.Finance;

/// <summary>
/// The period and view of a cash flow workbook, as the cash flow report takes them.
/// </summary>
public class GenerateCashFlowExcelRequest
{
    public DateTimeOffset StartDate { get; set; }
    public DateTimeOffset EndDate { get; set; }

    /// <summary>"day" or "week": one column a day or a week.</summary>
    public string ViewMode { get; set; } = "day";
}
