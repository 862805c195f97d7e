using System;
using System.Collections.Generic;
using Lada.Framework.DTO;

namespace Soldevel.BackEnd.Infrastructures.DTO.Models.Trucks;

/// <summary>
/// Creates components for several types on one truck in a single request.
/// </summary>
public class TruckComponentInitModel : BaseModel<int>
{
    public int TruckId { get; set; }

    /// <summary>
    /// One component per listed type id; may be null if the client omits it.
    /// </summary>
    public List<int> ComponentTypeIds { get; set; }

    public DateTimeOffset? InstalledDate { get; set; }

    public int? InstalledOdo { get; set; }

    /// <summary>
    /// A ComponentSource value: 1 = FactoryNew (the default here), 2 = Logbook, 3 = Factory,
    /// 4 = Manual. Zero or less is stored as FactoryNew.
    /// </summary>
    public int Source { get; set; } = 1;
}
