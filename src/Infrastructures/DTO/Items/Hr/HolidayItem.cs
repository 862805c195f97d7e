/*
 * Carries one holiday as a plain data item: its id, optional name, date and year.
 */
namespace Soldevel.BackEnd.Infrastructures.DTO.Items.Hr;

/// <summary>
/// Ngày nghỉ lễ.
/// </summary>
public class HolidayItem
{
    public Guid Id { get; set; }
    public string? Name { get; set; }
    public DateTime Date { get; set; }
    public int Year { get; set; }
}
