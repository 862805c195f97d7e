/*
 * Represents an expense category as a tree node: ParentId and ParentName point up to the parent,
 * Children holds nested categories of the same type, and each node also carries an account code
 * and a Level value.
 */
using Lada.Framework.DTO;
using System.Collections.Generic;

namespace Soldevel.BackEnd.Infrastructures.DTO.Items.Finance
{
    public class ExpenseCategoryItem : BaseItem<int>
    {
        public string Code { get; set; } = "";
        public string Name { get; set; } = "";
        public string Description { get; set; } = "";
        public int DisplayOrder { get; set; }
        public int? ParentId { get; set; }
        public string? ParentName { get; set; }
        public string ApprovedByUserName { get; set; } = "";
        public int ApprovedBy { get; set; }
        public string? AccountCode { get; set; }
        public int Level { get; set; }
        public bool IsDeleted { get; set; }
        /// <summary>
        /// Starts as an empty list, so a tree can be built by adding to it without a null check.
        /// </summary>
        public List<ExpenseCategoryItem> Children { get; set; } = new();
    }
}
