using Lada.Framework.DTO;

namespace Soldevel.BackEnd.Infrastructures.DTO.Items.Settings
{
    /// <summary>A call path row, with the Version, Build and Domain of its version.</summary>
    public class CallPathItem : BaseItem<int>
    {
        public string Name { get; set; } = string.Empty;
        public string RelativePath { get; set; } = string.Empty;
        public int CallPathVersionId { get; set; }
        public string Version { get; set; } = string.Empty;
        public string Build { get; set; } = string.Empty;
        public string Domain { get; set; } = string.Empty;
        public string Description { get; set; } = string.Empty;
    }

    /// <summary>A call path as the apps read it: its name and full address (Domain followed by RelativePath).</summary>
    public class CallPathGetAllItem
    {
        public int Id { get; set; }
        public string Name { get; set; } = string.Empty;
        public string Path { get; set; } = string.Empty;
    }

    /// <summary>A version row with the number of its call paths.</summary>
    public class CallPathVersionItem : BaseItem<int>
    {
        public string Version { get; set; } = string.Empty;
        public string Build { get; set; } = string.Empty;
        public string Domain { get; set; } = string.Empty;
        public string Description { get; set; } = string.Empty;
        public bool IsDefault { get; set; }
        public int CallPathCount { get; set; }
    }
}
