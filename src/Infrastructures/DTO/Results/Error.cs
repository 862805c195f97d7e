/*
 * Pairs a key with a message to describe one error.
 */
namespace Soldevel.BackEnd.Infrastructures.DTO.Results
{
    public class Error
    {
        public string Key { get; set; }
        public string Message { get; set; }
    }
}
