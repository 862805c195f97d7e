namespace Lada.Framework.Data.Domains.Cms;

/// <summary>Who may see a post or topic on the site.</summary>
public enum PostVisibility
{
    Public = 0,
    Draft = 1,
    Published = 2,
    Private = 3,
    PasswordProtected = 4
}
