namespace Soldevel.BackEnd.Infrastructures.DTO.Models.Finances;

/// <summary>
/// An expense a batch approval skipped, and why.
/// </summary>
public class BatchApproveFailedItem
{
    public Guid Id { get; set; }
    public string Description { get; set; }
    public string Reason { get; set; }
}
