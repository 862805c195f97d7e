/*
 * A menu node with label, kind, link and icon, nesting child nodes of the same type to form a
 * tree.
 */
using System.Collections.Generic;
using Lada.Framework.DTO;
using Lada.Framework.Data.Domains.Categories;

namespace Soldevel.BackEnd.Infrastructures.DTO.Items.Categories
{
    public class MenuTreeItem : BaseItem<int>
    {
        public string? Label { get; set; }
        public MenuType Kind { get; set; }
        public string? Url { get; set; }
        public string? IconClass { get; set; }
        /// <summary>
        /// No initializer, so a node with no children may hold null instead of an empty list.
        /// </summary>
        public List<MenuTreeItem>? Childs { get; set; }
        public int DisplayOrder { get; set; }
    }
}
