namespace Soldevel.BackEnd.Infrastructures.DTO.Items.Crm;

/// <summary>A co-manager of a customer.</summary>
public class CustomerCoManagerItem
{
    public int Id { get; set; }
    public int CustomerId { get; set; }
    public int UserId { get; set; }
    public string UserName { get; set; } = string.Empty;
    public string FullName { get; set; } = string.Empty;
    /// <summary>When the co-manager was added, local time as dd/MM/yyyy HH:mm.</summary>
    public string CreatedTime { get; set; } = string.Empty;
}
