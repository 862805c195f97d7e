/*
 * One start-to-end record with names, districts and cities for each end, a distance, and display
 * strings.
 */
using Lada.Framework.DTO;

namespace Soldevel.BackEnd.Infrastructures.DTO.Items.Categories
{
    public class EndPointsItem : BaseItem<int>
    {
        public int StartId { get; set; }
        public int EndId { get; set; }
        public string? Start { get; set; }
        public string? StartDistrict { get; set; }
        public string? StartCity { get; set; }
        public string? End { get; set; }
        public string? EndDistrict { get; set; }
        public string? EndCity { get; set; }
        /// <summary>
        /// Distance is a whole number stored beside its own text form; nothing here keeps the two
        /// in sync.
        /// </summary>
        public int Distance { get; set; }
        public string? DistanceText { get; set; }
        /// <summary>
        /// The audit times are held as ready-made strings, not as timestamps.
        /// </summary>
        public string? CreatedTimeDisplay { get; set; }
        public string? UpdatedTimeDisplay { get; set; }

        public int LevelType { get; set; }
    }
}
