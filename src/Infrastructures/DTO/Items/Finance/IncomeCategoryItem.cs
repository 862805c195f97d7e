/*
 * Mirrors the expense category node for income categories, without Code or AccountCode: ParentId
 * links up to the parent and Children holds nested items of the same type.
 */
using Lada.Framework.DTO;
using System.Collections.Generic;

namespace Soldevel.BackEnd.Infrastructures.DTO.Items.Finance
{
    public class IncomeCategoryItem : BaseItem<int>
    {
        public string Name { get; set; } = "";
        public string Description { get; set; } = "";
        public int DisplayOrder { get; set; }
        public int? ParentId { get; set; }
        public string? ParentName { get; set; }
        public string ApprovedByUserName { get; set; } = "";
        public int ApprovedBy { get; set; }
        public int Level { get; set; }
        public bool IsDeleted { get; set; }
        /// <summary>
        /// Empty by default, so leaf nodes carry an empty list rather than null.
        /// </summary>
        public List<IncomeCategoryItem> Children { get; set; } = new();
    }
}
