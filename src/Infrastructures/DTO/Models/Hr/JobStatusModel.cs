/*
 * Carries a job Id plus the ID and name of the updating user.
 */
namespace Soldevel.BackEnd.Infrastructures.DTO.Models.Hr
{
    public class JobStatusModel
    {
        public int UpdatedBy { get; set; }
        public int Id { get; set; }
        public string UpdatedByUserName { get; set; } = "";
    }
}
