/*
 * Row for one uploaded bank statement file, on BaseItem<int>. Row counts are split into processed,
 * error, skipped and duplicate rows, beside the period the data covers and the processing start
 * and end times.
 */
using Lada.Framework.DTO;

namespace Soldevel.BackEnd.Infrastructures.DTO.Items.Finances;

/// <summary>
/// A statement upload as listed, with its duration and success rate.
/// </summary>
public class BankStatementImportItem : BaseItem<int>
{
    public int BankAccountId { get; set; }
    public string BankAccountName { get; set; }
    public string BankAccountNumber { get; set; }
    public string OriginalFileName { get; set; }
    /// <summary>
    /// FileSize and ProcessDuration are strings, so they arrive already formatted, while
    /// SuccessRate stays a decimal.
    /// </summary>
    public string FileSize { get; set; }
    public int TotalRows { get; set; }
    public int ProcessedRows { get; set; }
    public int ErrorRows { get; set; }
    public int SkippedRows { get; set; }
    public int DuplicateRows { get; set; }
    /// <summary>
    /// ImportStatus is free text, not an enum.
    /// </summary>
    public string ImportStatus { get; set; }
    public string? ErrorMessage { get; set; }
    public DateTimeOffset? DataFromDate { get; set; }
    public DateTimeOffset? DataToDate { get; set; }
    public bool OverwriteExisting { get; set; }
    public DateTimeOffset? ProcessStartTime { get; set; }
    public DateTimeOffset? ProcessEndTime { get; set; }
    public string ProcessDuration { get; set; }
    public string? ImportedByUserName { get; set; }
    public decimal SuccessRate { get; set; }
}
