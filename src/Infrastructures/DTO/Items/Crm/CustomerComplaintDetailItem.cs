using Lada.Framework.Data.Enums;

namespace Soldevel.BackEnd.Infrastructures.DTO.Items.Crm;

/// <summary>A complaint with the URLs of its photos.</summary>
public class CustomerComplaintDetailItem : CustomerComplaintItem
{
    public List<string> Images { get; set; } = new();
    public string ProcessedNote { get; set; } = string.Empty;
    public DateTimeOffset? ProcessedTime { get; set; }
}
