/*
 * Carries one premise contact for detail views; PremiseMappingProfile fills it from PremiseContact
 * by matching names.
 */
using Lada.Framework.Data.Enums;

namespace Soldevel.BackEnd.Infrastructures.DTO.Results.Premises
{
    public class PremiseContactDetail
    {
        public int Id { get; set; }
        public string FullName { get; set; } = string.Empty;
        public string PhoneNumber { get; set; } = string.Empty;
        public PremiseContactRole Role { get; set; }
        public string? Note { get; set; }
    }
}
