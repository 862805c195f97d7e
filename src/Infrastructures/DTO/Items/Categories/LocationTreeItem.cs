/*
 * A node in a location tree; each node holds its own child nodes and links to its parent through
 * ParentId.
 */
using System.Collections.Generic;
using System.Linq;

namespace Soldevel.BackEnd.Infrastructures.DTO.Items.Categories
{
    public class LocationTreeItem
    {
        public int Id { get; set; }
        public string? Name { get; set; }
        public string? FullName { get; set; }

        public byte Level { get; set; }

        public int ParentId { get; set; }
        public string? Type { get; set; }
        public string? Prefix { get; set; }
        public int DisplayOrder { get; set; }

        // Tree navigation
        public List<LocationTreeItem> Children { get; set; } = new List<LocationTreeItem>();
        /// <summary>
        /// Checks for null first, because the setter accepts null even though the list starts
        /// empty.
        /// </summary>
        public bool HasChildren => Children != null && Children.Any();
        /// <summary>
        /// Gives 0 when Children is null.
        /// </summary>
        public int ChildrenCount => Children?.Count ?? 0;
        /// <summary>
        /// Set on its own and not computed from Children, so it can differ from ChildrenCount.
        /// </summary>
        public int AvailableChildrenCount { get; set; }
    }
}
