using Lada.Framework.Data.Domains.Finance;

namespace Soldevel.BackEnd.Infrastructures.DTO.Models.Finances;

/// <summary>
/// What a bank-specific parser made of a statement file.
/// </summary>
public class BankStatementParseResult
{
    public bool IsSuccess { get; set; }
    public int TotalRows { get; set; }
    public int ProcessedRows { get; set; }
    public int ErrorRows { get; set; }
    public List<string> ErrorMessages { get; set; } = new();
    public List<BankTransaction> Transactions { get; set; } = new();
}
