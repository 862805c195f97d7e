using System.Data;
using Hangfire;
using Hangfire.PostgreSql;
using Lada.Framework.Data.Mappings.DbContexts;
using Microsoft.EntityFrameworkCore;
using Npgsql;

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
    /// timestamptz unless its legacy behaviour is on. Must run before the first Npgsql use.
    /// </summary>
    public static void EnableLegacyTimestamps()
        => AppContext.SetSwitch("Npgsql.EnableLegacyTimestampBehavior", true);

    public static DbContextOptionsBuilder UseConfiguredDatabase(this DbContextOptionsBuilder options,
        IConfiguration configuration, string connectionString)
        => IsPostgreSql(configuration)
            ? options.UseNpgsql(connectionString, b => b.MigrationsAssembly(MigrationsAssembly))
            : options.UseSqlServer(connectionString, b => b.MigrationsAssembly(MigrationsAssembly));

    public static IDbConnection CreateConnection(IConfiguration configuration, string connectionString)
        => IsPostgreSql(configuration)
            ? new NpgsqlConnection(connectionString)
            : new global::Microsoft.Data.SqlClient.SqlConnection(connectionString);

    public static IGlobalConfiguration UseConfiguredStorage(this IGlobalConfiguration hangfire,
        IConfiguration configuration, string connectionString)
        => IsPostgreSql(configuration)
            ? hangfire.UsePostgreSqlStorage(o => o.UseNpgsqlConnection(connectionString))
            : hangfire.UseSqlServerStorage(connectionString);

    /// <summary>On PostgreSQL, creates the schema from the model when the database has none.</summary>
    public static void EnsureSchema(IServiceProvider services, IConfiguration configuration)
    {
        if (!IsPostgreSql(configuration)) return;
        using var scope = services.CreateScope();
        scope.ServiceProvider.GetRequiredService<LadaDbContext>().Database.EnsureCreated();
    }
}
