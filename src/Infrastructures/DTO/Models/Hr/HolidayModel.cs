/*
 * Carries one holiday's name, date and year, with the ID and name of the user recording the
 * change.
 */
using System.Text.Json.Serialization;

namespace Soldevel.BackEnd.Infrastructures.DTO.Models.Hr;

public class HolidayModel
{
    public Guid? Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public DateTime Date { get; set; }
    public int Year { get; set; }

    public int UpdatedBy { get; set; }
    public string UpdatedByUserName { get; set; } = string.Empty;
}
