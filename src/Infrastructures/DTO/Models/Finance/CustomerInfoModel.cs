namespace Soldevel.BackEnd.Infrastructures.DTO.Models.Finance;

/// <summary>
/// The customer a bill or slip is for.
/// </summary>
public class CustomerInfoModel
{
    public int Id { get; set; }
    public string UserName { get; set; }
    public string FullName { get; set; }
    public string PhoneNumber { get; set; }
    public string Email { get; set; }
    public string Address { get; set; }
}
