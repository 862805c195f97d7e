/*
 * Returns a user id and an error list; the constructor starts ErrorList empty, UserId at 0.
 */
using Lada.Framework.DTO;

namespace Soldevel.BackEnd.Infrastructures.DTO.Results.Users
{
    public class UserResult : BaseResult
    {
        public UserResult()
        {
            ErrorList = new List<string>();
        }
        
        public int UserId { get; set; }

        public List<string> ErrorList { get; set; }
    }
}
