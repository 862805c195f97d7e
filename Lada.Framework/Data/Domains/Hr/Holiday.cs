/*
 * Marks one named holiday date; Year is stored apart from Date, so the two must be kept in
 * agreement.
 */
using Lada.Framework.Data.Domains.BaseEntities;

namespace Lada.Framework.Data.Domains.Hr;

/// <summary>
/// Ngày nghỉ lễ.
/// </summary>
public class Holiday : BaseEntityWithKey<Guid>
{
    public string? Name { get; set; }
    public DateTime Date { get; set; }
    public int Year { get; set; }
}
