namespace Soldevel.BackEnd.Infrastructures.DTO.Items.Hr;

/// <summary>
/// Khoản khấu trừ khác trên bảng lương. DeductionType 1 là theo % thu nhập gộp, còn lại là số tiền.
/// </summary>
public class SalaryOtherDeductionItem
{
    public Guid Id { get; set; }
    public Guid PayrollId { get; set; }
    public string? Name { get; set; }
    public int DeductionType { get; set; }
    public decimal Value { get; set; }
    public decimal Amount { get; set; }
}
