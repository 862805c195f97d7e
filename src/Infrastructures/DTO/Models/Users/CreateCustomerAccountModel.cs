/*
 * Carries the user name, password and optional profile fields.
 */
namespace Soldevel.BackEnd.Infrastructures.DTO.Models.Users;

/// <summary>A sign-in account for an existing customer.</summary>
public class CreateCustomerAccountModel
{
    /// <summary>
    /// Unlike RegisterModel, no validation attributes are declared here; the strings start empty.
    /// </summary>
    public string UserName { get; set; } = string.Empty;
    public string Password { get; set; } = string.Empty;
    public string? FullName { get; set; }
    public string? Email { get; set; }
    public string? PhoneNumber { get; set; }
    public string? Address { get; set; }
}
