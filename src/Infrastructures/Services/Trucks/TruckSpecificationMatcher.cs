/*
 * Bundles two read-only lists: component types, each carrying an id, code, name, group and alias
 * list, and attributes with an id and name.
 */
using System.Text.RegularExpressions;
using Lada.Framework.Data.Enums;
using Microsoft.EntityFrameworkCore;
namespace Soldevel.BackEnd.Infrastructures.Services.Trucks;

public sealed record MatchCatalogType(int Id, string Code, string Name, TruckComponentGroup Group, IReadOnlyList<string> Aliases);
public sealed record MatchCatalogAttribute(int Id, string Name);

public sealed class MatchCatalog
{
    public MatchCatalog(IReadOnlyList<MatchCatalogType> types, IReadOnlyList<MatchCatalogAttribute> attributes)
    {
        // A null argument becomes an empty array, so Types and Attributes are never null after
        // construction.
        Types = types ?? Array.Empty<MatchCatalogType>();
        Attributes = attributes ?? Array.Empty<MatchCatalogAttribute>();
    }

    public IReadOnlyList<MatchCatalogType> Types { get; }
    public IReadOnlyList<MatchCatalogAttribute> Attributes { get; }
}
