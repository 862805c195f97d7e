namespace Soldevel.BackEnd.Infrastructures.DTO.Models.Crm;

/// <summary>A lead as the public site's contact form sends it.</summary>
public class LeadModel : Lada.Framework.DTO.BaseModel<int>
{
    public string FullName { get; set; }
    public string PhoneNumber { get; set; }
    public string Message { get; set; }
    public string SourcePath { get; set; }
}
