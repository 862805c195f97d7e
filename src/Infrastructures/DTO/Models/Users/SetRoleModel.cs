/*
 * Request giving user Id a role, named as a string, and recording who made the change.
 */
namespace Soldevel.BackEnd.Infrastructures.DTO.Models.Users
{
    public class SetRoleModel
    {
        public int Id { get; set; }
        public string Role { get; set; }
        public int UpdatedBy { get; set; }
        public string UpdatedByUserName { get; set; }
    }
}
