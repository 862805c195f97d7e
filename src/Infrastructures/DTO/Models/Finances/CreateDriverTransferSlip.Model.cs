/*
 * Note and uploaded files for a new driver transfer slip; both start empty.
 */
using Microsoft.AspNetCore.Http;

namespace Soldevel.BackEnd.Infrastructures.DTO.Models.Finances;

public class CreateDriverTransferSlipModel
{
    public string Note { get; set; } = string.Empty;
    public List<IFormFile> Files { get; set; } = [];
}
