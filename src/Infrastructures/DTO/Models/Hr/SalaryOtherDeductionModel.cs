namespace Soldevel.BackEnd.Infrastructures.DTO.Models.Hr;

/// <summary>
/// Khoản khấu trừ khác nhập khi lập bảng lương. DeductionType 1: Value là % thu nhập gộp; khác: Value là số tiền.
/// </summary>
public class SalaryOtherDeductionModel
{
    public string? Name { get; set; }
    public int DeductionType { get; set; }
    public decimal Value { get; set; }
}
