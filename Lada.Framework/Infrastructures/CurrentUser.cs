namespace Lada.Framework.Infrastructures;

/// <summary>
/// The signed-in user as the token names them: id, user name, contact details and roles.
/// </summary>
public class CurrentUser
{
    public int UserId { get; set; }
    public string UserName { get; set; }
    public string FullName { get; set; }
    public string Email { get; set; }
    public string PhoneNumber { get; set; }
    public List<string> Roles { get; set; } = new List<string>();

    public bool IsInRole(string role)
    {
        return Roles != null && Roles.Any(r => string.Equals(r, role, StringComparison.OrdinalIgnoreCase));
    }
}
