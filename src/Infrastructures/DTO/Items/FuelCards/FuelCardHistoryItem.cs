/*
 * Records one action taken on a fuel card, keeping the card status and the responsible user as
 * nullable old and new pairs, so either side of a change may be absent. Each entry also carries
 * notes and nullable fields for its creation time and creator.
 */
using Lada.Framework.Data.Enums;
using System;

namespace Soldevel.BackEnd.Infrastructures.DTO.Items.FuelCards
{
    public class FuelCardHistoryItem
    {
        public int Id { get; set; }
        public int FuelCardId { get; set; }
        public FuelCardActionType ActionType { get; set; }
        public FuelCardStatus? OldStatus { get; set; }
        public FuelCardStatus? NewStatus { get; set; }
        public int? OldResponsibleUserId { get; set; }
        public string? OldResponsibleUserName { get; set; }
        public int? NewResponsibleUserId { get; set; }
        public string? NewResponsibleUserName { get; set; }
        public string Notes { get; set; } = string.Empty;
        public DateTimeOffset? CreatedTime { get; set; }
        public int? CreatedBy { get; set; }
        public string? CreatedByUserName { get; set; }
    }
}
