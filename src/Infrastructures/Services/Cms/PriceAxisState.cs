namespace Soldevel.BackEnd.Infrastructures.Services.Cms;

/// <summary>Whether an attribute of a goods category config is the price axis (Id 0 = new attribute).</summary>
public sealed record PriceAxisState(int Id, string Name, bool IsPriceAxis);
