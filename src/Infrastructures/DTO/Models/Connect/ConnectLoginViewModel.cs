namespace Soldevel.BackEnd.Infrastructures.DTO.Models.Connect;

/// <summary>The sign-in form of the OAuth connect page.</summary>
public class ConnectLoginViewModel
{
    public string? UserName { get; set; }
    public string? Password { get; set; }
    public string? ReturnUrl { get; set; }
    public string? Error { get; set; }
}
