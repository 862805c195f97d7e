/*
 * Two request shapes for agency coverage: one adds location ids to an agency, and the other lists
 * the locations an agency covers.
 */
using Lada.Framework.Data.Domains.Categories;
using Soldevel.BackEnd.Infrastructures.DTO.Items.Categories;
using System.ComponentModel.DataAnnotations;

namespace Soldevel.BackEnd.Infrastructures.DTO.Models.Categories;

public class AddLocationsToAgencyModel
{
   public int AgencyId { get; set; }
   public int UpdatedBy { get; set; }
   public List<int> LocationIds { get; set; } = new();
   public string UpdatedByUserName { get; set; } = string.Empty;
}

public class AgencyCoverageModel
{
   public int AgencyId { get; set; }
   /// <summary>
   /// Unlike LocationIds, this list has no initializer and is null until set.
   /// </summary>
   public List<LocationItem> Locations { get; set; }
}
