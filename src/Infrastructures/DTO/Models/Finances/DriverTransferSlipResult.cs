namespace Soldevel.BackEnd.Infrastructures.DTO.Models.Finances;

/// <summary>
/// Outcome of creating a driver transfer slip: Result is "Success" or "Failed".
/// </summary>
public class DriverTransferSlipResult
{
    public string Result { get; set; }
    public string Message { get; set; }
    public int Id { get; set; }
    public string Code { get; set; }
}
