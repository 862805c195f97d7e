/*
 * Does not derive from BaseResult. It has its own Result, which defaults to Success, plus Message,
 * Id and an extra Notice.
 */
using Lada.Framework.DTO;

namespace Soldevel.BackEnd.Infrastructures.DTO.Results.Cms
{
    public class UrlRedirectResult
    {
        public Result Result { get; set; } = Result.Success;
        public string? Message { get; set; }
        public int Id { get; set; }
        public string? Notice { get; set; }
    }
}
