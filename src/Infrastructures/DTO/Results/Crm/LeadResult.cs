/*
 * Carries a BaseResult outcome plus an integer Id for a lead.
 */
namespace Soldevel.BackEnd.Infrastructures.DTO.Results.Crm;

public class LeadResult : Lada.Framework.DTO.BaseResult
{
    public int Id { get; set; }
}
