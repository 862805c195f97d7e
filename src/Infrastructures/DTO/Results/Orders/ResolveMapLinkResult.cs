/*
 * Holds coordinates and the resolved URL of a map link; Lat and Long stay null unless set.
 */
using Lada.Framework.DTO;

namespace Soldevel.BackEnd.Infrastructures.DTO.Results.Orders
{
    public class ResolveMapLinkResult : BaseResult
    {
        public double? Lat { get; set; }
        public double? Long { get; set; }
        public string ResolvedUrl { get; set; } = string.Empty;
    }
}
