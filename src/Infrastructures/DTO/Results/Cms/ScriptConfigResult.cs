/*
 * Does not derive from BaseResult, but carries Id, Message and a Result that defaults to Success.
 */
using Lada.Framework.DTO;

namespace Soldevel.BackEnd.Infrastructures.DTO.Results.Cms
{
    public class ScriptConfigResult
    {
        public int Id { get; set; }
        public Result Result { get; set; } = Result.Success;
        public string? Message { get; set; }
    }
}
