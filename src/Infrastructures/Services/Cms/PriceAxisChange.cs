namespace Soldevel.BackEnd.Infrastructures.Services.Cms;

/// <summary>An attribute that becomes (IsEnabled) or stops being the price axis.</summary>
public sealed record PriceAxisChange(int Id, string Name, bool IsEnabled);
