/*
 * Job post tag with an ID and a Name that stays null unless set.
 */
namespace Soldevel.BackEnd.Infrastructures.DTO.Models.Hr
{
    public class JobPostTagModel
    {
        public int Id { get; set; }
        public string Name { get; set; }
    }
}
