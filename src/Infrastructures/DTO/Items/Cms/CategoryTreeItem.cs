/*
 * A category node with a display name and a raw name, nesting child nodes to form a tree.
 */
using System.Collections.Generic;
using Lada.Framework.DTO;

namespace Soldevel.BackEnd.Infrastructures.DTO.Items.Cms
{
    public class CategoryTreeItem : BaseItem<int>
    {
        public string? Name { get; set; }
        public string? RawName { get; set; }
        public List<CategoryTreeItem>? Childs { get; set; }
        public int DisplayOrder { get; set; }
    }
}
