/*
 * Identifies a user whose status changes, together with who changed it.
 */
namespace Soldevel.BackEnd.Infrastructures.DTO.Models.Users
{
    public class UserStatusModel
    {
        public int Id { get; set; }
        public int UpdatedBy { get; set; }
        public string UpdatedByUserName { get; set; }
    }
}
