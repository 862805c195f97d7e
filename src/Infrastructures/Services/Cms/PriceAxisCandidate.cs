using Lada.Framework.Data.Enums;

namespace Soldevel.BackEnd.Infrastructures.Services.Cms;

/// <summary>An attribute of a goods category config as sent, seen by <see cref="PriceAxisRule"/>.</summary>
public sealed record PriceAxisCandidate(string Name, GoodsAttributeType AttributeType, bool IsPriceAxis);
