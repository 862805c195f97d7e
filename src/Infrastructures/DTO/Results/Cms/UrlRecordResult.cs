/*
 * Carries a BaseResult outcome plus an integer Id for a URL record.
 */
namespace Soldevel.BackEnd.Infrastructures.DTO.Results.Cms;

public class UrlRecordResult : Lada.Framework.DTO.BaseResult
{
    public int Id { get; set; }
}
