namespace Soldevel.BackEnd.Infrastructures.Services.Cms;

/// <summary>An attribute option that a config save would remove.</summary>
public sealed record OptionToDelete(int OptionId, string Label);
