/*
 * A script entry with its content, active flag, page position and description.
 */
using Lada.Framework.Data.Enums;

namespace Soldevel.BackEnd.Infrastructures.DTO.Items.Cms
{
    public class ScriptConfigItem
    {
        public int        Id            { get; set; }
        public string?    Name          { get; set; }
        public string?    ScriptContent { get; set; }
        public bool       IsActive      { get; set; }
        public ScriptPosition Position  { get; set; }
        public string?    Description   { get; set; }
    }
}
