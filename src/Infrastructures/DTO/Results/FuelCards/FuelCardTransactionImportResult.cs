/*
 * Reports the outcome of importing a fuel card statement, with row counters, imported totals and
 * messages on top of what BaseResult carries.
 */
using Lada.Framework.DTO;

namespace Soldevel.BackEnd.Infrastructures.DTO.Results.FuelCards;

/// <summary>
/// Outcome of importing a fuel card statement file.
/// </summary>
public class FuelCardTransactionImportResult : BaseResult
{
    public int TotalRows { get; set; }
    public int ProcessedRows { get; set; }
    public int ErrorRows { get; set; }
    public int SkippedRows { get; set; }
    public int DuplicateRows { get; set; }
    public decimal TotalAmountImported { get; set; }
    public decimal TotalPaymentImported { get; set; }
    /// <summary>
    /// The three lists start empty rather than null, so rows can be added without a check.
    /// </summary>
    public List<string> ErrorMessages { get; set; } = new();
    public List<string> Warnings { get; set; } = new();
    public List<string> UnknownCards { get; set; } = new();
    /// <summary>
    /// Set independently of UnknownCards; nothing here keeps it equal to UnknownCards.Count.
    /// </summary>
    public int UnknownCardsCount { get; set; }
}
