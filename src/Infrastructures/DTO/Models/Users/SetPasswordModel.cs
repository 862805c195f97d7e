/*
 * Request setting the password of user Id, recording the updater's id and user name.
 */
namespace Soldevel.BackEnd.Infrastructures.DTO.Models.Users
{
    public class SetPasswordModel
    {
        public int Id { get; set; }
        public string Password { get; set; }
        public string UpdatedByUserName { get; set; } = "";
        public int UpdatedBy { get; set; }
    }
}
