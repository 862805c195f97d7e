/*
 * Small user record for pickers; every field except Id is nullable, so a missing name or contact
 * reads as null.
 */
namespace Soldevel.BackEnd.Infrastructures.DTO.Items.Identity;

/// <summary>A user in suggestion and autocomplete lists.</summary>
public class UserOptionItem
{
    public int Id { get; set; }
    public string? UserName { get; set; }
    public string? FullName { get; set; }
    public string? PhoneNumber { get; set; }
    public string? Email { get; set; }
    public int? AgencyId { get; set; }
}
