/*
 * Holds a repair shop's name, address, phone, contact person and note, with IsActive as its on or
 * off flag.
 */
using Lada.Framework.Data.Domains.BaseEntities;

namespace Lada.Framework.Data.Domains.Trucks;

/// <summary>
/// Garage sửa chữa, bảo dưỡng xe.
/// </summary>
public class Garage : BaseEntityWithKey<int>
{
    public string? Name { get; set; }
    public string? Address { get; set; }
    public string? Phone { get; set; }
    public string? ContactPerson { get; set; }
    public string? Note { get; set; }
    public bool IsActive { get; set; }
}
