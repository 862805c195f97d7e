/*
 * Turns a block host profile into a flat object for the client. The object carries the allowed
 * block types, the count rules for saving and for publishing, and the icon options. Enum values
 * are written out as ints, each paired with its name and description text.
 */
using System.Collections.Generic;
using System.Linq;
using Lada.Framework.Data.Domains.Cms;
using Lada.Framework.Data.Enums;
using Lada.Framework.Infrastructures.Helpers;

namespace Soldevel.BackEnd.Infrastructures.DTO.Items.Cms
{
    public class BlockProfileItem
    {
        public bool Enabled { get; set; } = false;
        public string SystemName { get; set; } = string.Empty;
        public string Label { get; set; } = string.Empty;
        public List<BlockTypeOptionItem> BlockTypes { get; set; } = new List<BlockTypeOptionItem>();
        public List<BlockCountRuleItem> CountRules { get; set; } = new List<BlockCountRuleItem>();
        public List<BlockCountRuleItem> PublishCountRules { get; set; } = new List<BlockCountRuleItem>();
        public List<BlockIconOptionItem> Icons { get; set; } = new List<BlockIconOptionItem>();

        /// <summary>
        /// Builds the client form of a profile; a null profile gives a disabled item whose strings
        /// and lists keep their empty defaults.
        /// </summary>
        public static BlockProfileItem From(BlockHostProfile? profile)
        {
            if (profile == null) return new BlockProfileItem { Enabled = false };
            // For a non-null profile, AllowedTypes, CountRules, PublishCountRules and Icons must
            // all be non-null, because Select throws on a null source. Each icon's Value comes
            // from profile.IconValue for that icon.
            return new BlockProfileItem
            {
                Enabled           = true,
                SystemName        = profile.Key,
                Label             = profile.Label,
                BlockTypes        = profile.AllowedTypes.Select(t => new BlockTypeOptionItem
                {
                    Value = (int)t,
                    Name  = t.ToString(),
                    Label = EnumHelper.GetDescription(t)
                }).ToList(),
                CountRules        = profile.CountRules.Select(r => new BlockCountRuleItem
                {
                    BlockType = (int)r.BlockType,
                    Min       = r.Min,
                    Max       = r.Max
                }).ToList(),
                PublishCountRules = profile.PublishCountRules.Select(r => new BlockCountRuleItem
                {
                    BlockType = (int)r.BlockType,
                    Min       = r.Min,
                    Max       = r.Max
                }).ToList(),
                Icons             = profile.Icons.Select(i => new BlockIconOptionItem
                {
                    Value     = profile.IconValue(i),
                    Key       = i.Key,
                    Label     = i.Label,
                    Svg       = i.Svg,
                    FaClass   = i.FaClass
                }).ToList(),
            };
        }
    }

    /// <summary>
    /// A minimum and maximum count for one block type, with the type given as its int value.
    /// </summary>
    public class BlockCountRuleItem
    {
        public int BlockType { get; set; }
        public int Min { get; set; }
        public int Max { get; set; }
    }
}
