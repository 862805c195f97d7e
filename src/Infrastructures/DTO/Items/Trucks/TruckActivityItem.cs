/*
 * Describes one logged truck activity: the truck, the acting user, the agency, a note, the action,
 * an optional odometer reading and the attached media. ActionTypeStr is recomputed from ActionType
 * on every read. MediaItems starts as an empty list, so consumers can enumerate it without a null
 * check.
 */
using Lada.Framework.Data.Enums;
using Lada.Framework.DTO;
using Lada.Framework.Infrastructures.Helpers;
using System.ComponentModel.DataAnnotations;

namespace Soldevel.BackEnd.Infrastructures.DTO.Items.Trucks
{
    public class TruckActivityItem : BaseItem<int>
    {
        public int TruckId { get; set; }

        public string? LicensePlate { get; set; }

        public int UserId { get; set; }

        public string? UserName { get; set; }

        public string? FullName { get; set; }

        public int AgencyId { get; set; }

        public string? AgencyName { get; set; }

        /// <summary>
        /// Data-annotation validation rejects notes longer than 1024 characters; it does not
        /// truncate them.
        /// </summary>
        [MaxLength(1024)]
        public string? Note { get; set; }

        public ActionType ActionType { get; set; }

        public string ActionTypeStr => EnumHelper.GetDescription(ActionType);

        /// <summary>
        /// odo tại time log nếu user cung cấp.
        /// </summary>
        public int? CurrentOdo { get; set; }

        public List<TruckActivityMediaItem> MediaItems { get; set; } = [];
    }
}
