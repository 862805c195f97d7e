/*
 * Request to reject a driver transfer slip by SlipId with a reason.
 */
namespace Soldevel.BackEnd.Infrastructures.DTO.Models.Finances;

public class RejectDriverTransferSlipModel
{
    public int SlipId { get; set; }
    public string Reason { get; set; } = string.Empty;
}
