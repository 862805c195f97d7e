using Lada.Framework.DTO;

namespace Soldevel.BackEnd.Infrastructures.DTO.Models.Finances;

/// <summary>
/// Outcome of importing a bank statement file: the import record and what its rows became.
/// </summary>
public class BankStatementImportResult : BaseResult
{
    public int ImportId { get; set; }
    public int TotalRows { get; set; }
    public int ProcessedRows { get; set; }
    public int ErrorRows { get; set; }
    public int SkippedRows { get; set; }
    public int DuplicateRows { get; set; }
    public List<string> ErrorMessages { get; set; } = new();
}
