/*
 * Carries a registration outcome; the constructor creates ErrorList empty, so it starts non-null.
 */
using Lada.Framework.DTO;

namespace Soldevel.BackEnd.Infrastructures.DTO.Results.Users
{
    public class RegisterResult : BaseResult
    {
        public RegisterResult()
        {
            ErrorList = new List<string>();
        }
        public List<string> ErrorList { get; set; }
    }
}
