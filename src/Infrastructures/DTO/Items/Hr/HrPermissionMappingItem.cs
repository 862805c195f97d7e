/*
 * Maps a permission to an employee category by id and enum, storing each side's display name as
 * plain text beside it.
 */
using Lada.Framework.Data.Enums;
using System;

namespace Soldevel.BackEnd.Infrastructures.DTO.Items.Hr
{
    public class HrPermissionMappingItem
    {
        public Guid Id { get; set; }
        public int PermissionId { get; set; }
        public string PermissionName { get; set; } = string.Empty;
        public EmployeeCategory EmployeeCategory { get; set; }
        public string EmployeeCategoryName { get; set; } = string.Empty;
    }
}
