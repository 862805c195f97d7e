/*
 * Plain data row holding one section's id, a duration in seconds and an open count, with no
 * behavior.
 */
using Lada.Framework.Data.Domains.Network;
using Lada.Framework.Infrastructures.Services.Network;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json.Linq;

namespace Soldevel.BackEnd.Infrastructures.Services.Network
{
    public sealed class FranchisePortalSectionTotalRow
    {
        public int SectionId { get; set; }
        public int DurationSec { get; set; }
        public int OpenCount { get; set; }
    }
}
