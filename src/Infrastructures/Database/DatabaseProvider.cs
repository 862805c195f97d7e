using System.Data;
using Hangfire;
using Hangfire.PostgreSql;
using Lada.Framework.Data.Mappings.DbContexts;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Query;
using Npgsql;
using Soldevel.BackEnd.Infrastructures.Services.Notifications;

namespace Soldevel.BackEnd.Infrastructures.Database;

/// <summary>
/// The "DatabaseProvider" setting chooses the database: "PostgreSql" runs on PostgreSQL (the
/// stand-in used in Development and the tests, since no SQL Server runs here); absent or any other
/// value keeps the code's SQL Server path. It picks the EF Core provider, the IDbConnection and the
/// Hangfire storage; on PostgreSQL the schema comes from the model (EnsureCreated) instead of the
/// SQL Server migrations.
/// </summary>
public static class DatabaseProvider
{
    public const string SettingKey = "DatabaseProvider";
    public const string PostgreSql = "PostgreSql";
    public const string MigrationsAssembly = "Soldevel.BackEnd";

    public static bool IsPostgreSql(IConfiguration configuration)
        => string.Equals(configuration[SettingKey], PostgreSql, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The code writes local DateTimeOffsets and DateTimes of any kind; Npgsql 6+ refuses those for
    /// timestamptz unless its legacy behaviour is on. The code calls its stored procedures with
    /// CommandType.StoredProcedure, which Npgsql runs as <c>SELECT * FROM name(...)</c> in its
    /// compatibility mode (the routines are functions here). Must run before the first Npgsql use.
    /// </summary>
    public static void EnableLegacyTimestamps()
    {
        AppContext.SetSwitch("Npgsql.EnableLegacyTimestampBehavior", true);
        AppContext.SetSwitch("Npgsql.EnableStoredProcedureCompatMode", true);
    }

    public static DbContextOptionsBuilder UseConfiguredDatabase(this DbContextOptionsBuilder options,
        IConfiguration configuration, string connectionString)
        => IsPostgreSql(configuration)
            ? options.UseNpgsql(connectionString, b => b.MigrationsAssembly(MigrationsAssembly))
                .ReplaceService<IMemberTranslatorProvider, BusinessZoneMemberTranslatorProvider>()
            : options.UseSqlServer(connectionString, b => b.MigrationsAssembly(MigrationsAssembly));

    /// <summary>
    /// A context on an open connection of the configured database: the connection's type, which
    /// <see cref="UseConfiguredDatabase(DbContextOptionsBuilder, IConfiguration, string)"/> chose, picks the provider.
    /// </summary>
    public static DbContextOptionsBuilder<TContext> UseConfiguredDatabase<TContext>(this DbContextOptionsBuilder<TContext> options,
        System.Data.Common.DbConnection connection) where TContext : DbContext
        => connection is NpgsqlConnection
            ? options.UseNpgsql(connection, b => b.MigrationsAssembly(MigrationsAssembly))
                .ReplaceService<IMemberTranslatorProvider, BusinessZoneMemberTranslatorProvider>()
            : options.UseSqlServer(connection, b => b.MigrationsAssembly(MigrationsAssembly));

    public static IDbConnection CreateConnection(IConfiguration configuration, string connectionString)
        => IsPostgreSql(configuration)
            ? new ListExpandingNpgsqlConnection(connectionString)
            : new global::Microsoft.Data.SqlClient.SqlConnection(connectionString);

    public static IGlobalConfiguration UseConfiguredStorage(this IGlobalConfiguration hangfire,
        IConfiguration configuration, string connectionString)
        => IsPostgreSql(configuration)
            ? hangfire.UsePostgreSqlStorage(o => o.UseNpgsqlConnection(connectionString))
            : hangfire.UseSqlServerStorage(connectionString);

    /// <summary>The stored procedures (as functions) and lower-case views, one .sql file each.</summary>
    public static readonly string RoutinesFolder = Path.Combine(AppContext.BaseDirectory, "Database", "PostgreSql");

    /// <summary>
    /// On PostgreSQL, creates the schema from the model when the database has none, seeds what the
    /// franchise plan screens need (<see cref="FranchisePlanSeed"/>) and the default customer of the
    /// listed price list (<see cref="DefaultCustomerSeed"/>), the notification categories the system
    /// notifications are sent under (<see cref="NotificationCategorySeed"/>) and the chat quality
    /// criteria (<see cref="ChatQualityCriterionSeed"/>), then runs every
    /// file of <see cref="RoutinesFolder"/> in name order on every start (each drops and creates its
    /// routine or view, so a changed signature applies).
    /// </summary>
    public static void EnsureSchema(IServiceProvider services, IConfiguration configuration)
    {
        if (!IsPostgreSql(configuration)) return;
        using var scope = services.CreateScope();
        var database = scope.ServiceProvider.GetRequiredService<LadaDbContext>().Database;
        database.EnsureCreated();
        FranchisePlanSeed.Apply(scope.ServiceProvider.GetRequiredService<LadaDbContext>());
        DefaultCustomerSeed.Apply(scope.ServiceProvider.GetRequiredService<LadaDbContext>());
        NotificationCategorySeed.SeedAsync(scope.ServiceProvider.GetRequiredService<LadaDbContext>()).GetAwaiter().GetResult();
        ChatQualityCriterionSeed.Apply(scope.ServiceProvider.GetRequiredService<LadaDbContext>());
        if (!Directory.Exists(RoutinesFolder)) return;
        var connection = database.GetDbConnection();
        connection.Open();
        try
        {
            foreach (var file in Directory.GetFiles(RoutinesFolder, "*.sql").Order(StringComparer.Ordinal))
            {
                using var command = connection.CreateCommand();
                command.CommandText = "SET check_function_bodies = off;\n" + File.ReadAllText(file);
                command.ExecuteNonQuery();
            }
        }
        finally { connection.Close(); }
    }
}
