/*
 * Builds the database context for EF Core design-time tools. It reads settings from the current
 * directory, configures SQL Server with a named connection string, and points migrations at a
 * fixed assembly.
 */
using Lada.Framework.Data.Mappings.DbContexts;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Design;
using Microsoft.Extensions.Configuration;

namespace Soldevel.BackEnd.Infrastructures.DbContextFactory
{
    /// <summary>
    /// Used by EF Core CLI tools (dotnet ef migrations add / database update).
    /// </summary>
    public class LadaDbContextFactory : IDesignTimeDbContextFactory<LadaDbContext>
    {
        public LadaDbContext CreateDbContext(string[] args)
        {
            // Later sources win, so environment variables override both JSON files. A missing
            // appsettings.json throws because it is not optional.
            var configuration = new ConfigurationBuilder()
                .SetBasePath(Directory.GetCurrentDirectory())
                .AddJsonFile("appsettings.json", optional: false, reloadOnChange: true)
                .AddJsonFile("appsettings.Development.json", optional: true, reloadOnChange: true)
                .AddEnvironmentVariables()
                .Build();

            var connectionString = configuration.GetConnectionString("LadaConnection");
            // A missing or empty connection string fails here rather than at the first database
            // call.
            if (string.IsNullOrEmpty(connectionString))
                throw new InvalidOperationException(
                    "Connection string 'LadaConnection' not found in configuration.");

            var optionsBuilder = new DbContextOptionsBuilder<LadaDbContext>();
            optionsBuilder.UseSqlServer(
                connectionString,
                b => b.MigrationsAssembly("Soldevel.BackEnd"));

            return new LadaDbContext(optionsBuilder.Options);
        }
    }
}
