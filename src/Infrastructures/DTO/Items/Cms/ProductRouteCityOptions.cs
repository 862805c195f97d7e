/*
 * Province choices for a product route, plus optional suggested origin and destination city ids
 * and guessed origin and destination text.
 */
using System.Collections.Generic;

namespace Soldevel.BackEnd.Infrastructures.DTO.Items.Cms
{
    public class ProductProvinceOption
    {
        public int Id { get; set; }
        public string Name { get; set; } = string.Empty;
    }

    public class ProductRouteCityOptions
    {
        public List<ProductProvinceOption> Provinces { get; set; } = new();

        /// <summary>
        /// Nullable, so the value can be left unset when no city is suggested.
        /// </summary>
        public int? SuggestedFromCityId { get; set; }

        public int? SuggestedToCityId { get; set; }

        public string? GuessedFrom { get; set; }

        public string? GuessedTo { get; set; }
    }
}
