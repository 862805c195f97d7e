/*
 * Records a titled user event with a deletion flag, a creation time and its creator.
 */
using System.ComponentModel.DataAnnotations;

namespace Soldevel.BackEnd.Infrastructures.DTO.Models.Users
{
    public class UserTrackModel
    {
        public string Title { get; set; }
        public bool IsDeleted { get; set; }
        public DateTimeOffset? CreatedTime { get; set; }
        /// <summary>
        /// The creator's user name starts as an empty string rather than null.
        /// </summary>
        [MaxLength(155)]
        public string CreatedByUserName { get; set; } = "";
        public int CreatedBy { get; set; }
    }
}
