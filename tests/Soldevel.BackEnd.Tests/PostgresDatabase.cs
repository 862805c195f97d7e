using Lada.Framework.Data.Mappings.DbContexts;
using Microsoft.EntityFrameworkCore;
using Npgsql;
using Soldevel.BackEnd.Infrastructures.Database;

namespace Soldevel.BackEnd.Tests;

/// <summary>
/// A database of its own on the PostgreSQL stand-in for one test run (a fresh name each run, so
/// runs don't collide), created from the model and dropped at the end. The server comes from
/// SOLDEVEL_TEST_PG, else 127.0.0.1:5432 as postgres/postgres.
/// </summary>
public sealed class PostgresDatabase : IDisposable
{
    private const string DefaultServer = "Host=127.0.0.1;Port=5432;Username=postgres;Password=postgres";

    static PostgresDatabase() => DatabaseProvider.EnableLegacyTimestamps();

    public PostgresDatabase()
    {
        var server = Environment.GetEnvironmentVariable("SOLDEVEL_TEST_PG") ?? DefaultServer;
        ConnectionString = new NpgsqlConnectionStringBuilder(server)
        {
            Database = $"soldevel_test_{Guid.NewGuid():N}"
        }.ConnectionString;
        using var context = CreateContext();
        context.Database.EnsureCreated();
    }

    public string ConnectionString { get; }

    public LadaDbContext CreateContext()
    {
        var options = new DbContextOptionsBuilder<LadaDbContext>()
            .UseNpgsql(ConnectionString)
            .Options;
        return new LadaDbContext(options);
    }

    public void Dispose()
    {
        using var context = CreateContext();
        context.Database.EnsureDeleted();
    }
}

[CollectionDefinition(Name)]
public sealed class PostgresCollection : ICollectionFixture<PostgresDatabase>
{
    public const string Name = "PostgreSQL";
}
