/*
 * Checks the context's EF Core model against a live Postgres database. Every table-mapped entity
 * must have a table in the created database, and no entity may carry a numbered shadow foreign key
 * beside the property it copies.
 */
using Microsoft.EntityFrameworkCore;
using Npgsql;

namespace Soldevel.BackEnd.Tests;

[Collection(PostgresCollection.Name)]
public class LadaDbContextModelTests(PostgresDatabase database)
{
    [Fact]
    public async Task EnsureCreated_makes_a_table_for_every_entity()
    {
        using var context = database.CreateContext();
        // Views and owned types are left out, a missing schema counts as public, and Distinct
        // merges entity types that share one table.
        var expected = context.Model.GetEntityTypes()
            .Where(e => e.GetTableName() != null && e.GetViewName() == null && e.FindOwnership() == null)
            .Select(e => (Schema: e.GetSchema() ?? "public", Table: e.GetTableName()!))
            .Distinct()
            .ToList();

        await using var connection = new NpgsqlConnection(database.ConnectionString);
        await connection.OpenAsync();
        await using var command = new NpgsqlCommand(
            "SELECT table_schema, table_name FROM information_schema.tables", connection);
        var actual = new HashSet<(string, string)>();
        await using (var reader = await command.ExecuteReaderAsync())
            while (await reader.ReadAsync())
                actual.Add((reader.GetString(0), reader.GetString(1)));

        // These two checks make sure the expected list holds the identity and OpenIddict tables
        // and is not empty.
        Assert.Contains(("public", "AspNetUsers"), expected);
        Assert.Contains(("public", "OpenIddictApplications"), expected);
        var missing = expected.Where(t => !actual.Contains(t)).ToList();
        Assert.Empty(missing);
    }

    /// <summary>
    /// EF Core adds a shadow key such as UserId1 when two relationships claim one navigation pair or
    /// key; that means an ambiguous mapping, which a configuration must settle.
    /// </summary>
    [Fact]
    public void No_entity_has_a_doubled_shadow_foreign_key()
    {
        using var context = database.CreateContext();
        // A shadow foreign key is flagged when its last character is a digit and the name without
        // that digit is also a property. For example, UserId1 beside UserId is flagged, while
        // Route2 with no Route is not.
        var doubled = context.Model.GetEntityTypes()
            .SelectMany(e => e.GetProperties().Where(p => p.IsShadowProperty() && p.IsForeignKey()
                && char.IsDigit(p.Name[^1]) && e.FindProperty(p.Name[..^1]) != null)
                .Select(p => $"{e.DisplayName()}.{p.Name}"))
            .ToList();
        Assert.Empty(doubled);
    }
}
