/*
 * Tracks one bank statement file upload against a bank account: the file details, import status,
 * covered date range, processing times and row counts per outcome.
 */
using Lada.Framework.Data.Domains.BaseEntities;
using Lada.Framework.Data.Enums;

namespace Lada.Framework.Data.Domains.Finance;

/// <summary>
/// One upload of a bank statement file and the counts of what its rows became.
/// </summary>
public class BankStatementImport : BaseEntityWithKey<int>
{
    public int BankAccountId { get; set; }
    public BankAccount BankAccount { get; set; }
    public string OriginalFileName { get; set; }
    public long FileSize { get; set; }
    /// <summary>
    /// TotalRows and the processed, error, skipped and duplicate counts are separate integers, and
    /// this class does not check that they add up.
    /// </summary>
    public int TotalRows { get; set; }
    public int ProcessedRows { get; set; }
    public int ErrorRows { get; set; }
    public int SkippedRows { get; set; }
    public int DuplicateRows { get; set; }
    public ImportStatus ImportStatus { get; set; }
    public string? ErrorMessage { get; set; }
    public DateTimeOffset? DataFromDate { get; set; }
    public DateTimeOffset? DataToDate { get; set; }
    public bool OverwriteExisting { get; set; }
    public DateTimeOffset? ProcessStartTime { get; set; }
    public DateTimeOffset? ProcessEndTime { get; set; }
    public string? ImportedByUserName { get; set; }
}
