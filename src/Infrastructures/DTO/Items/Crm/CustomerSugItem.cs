namespace Soldevel.BackEnd.Infrastructures.DTO.Items.Crm;

/// <summary>A customer as the pick lists suggest it.</summary>
public class CustomerSugItem
{
    public int Id { get; set; }
    public string FullName { get; set; } = string.Empty;
    public string PhoneNumber { get; set; } = string.Empty;
    public string UserName { get; set; } = string.Empty;
}
