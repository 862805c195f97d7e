/*
 * Carries a BaseResult outcome plus an integer Id for VAT info.
 */
namespace Soldevel.BackEnd.Infrastructures.DTO.Results.Crm;

public class VatInfoResult : Lada.Framework.DTO.BaseResult
{
    public int Id { get; set; }
}
