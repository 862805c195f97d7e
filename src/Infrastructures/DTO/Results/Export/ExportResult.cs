/*
 * Export outcome: BaseResult plus an optional file Url, null until set.
 */
using Lada.Framework.DTO;

namespace Soldevel.BackEnd.Infrastructures.DTO.Results.Export;

public class ExportResult : BaseResult
{
    public string? Url { get; set; }
}
