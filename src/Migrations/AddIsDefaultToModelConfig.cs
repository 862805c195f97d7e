/*
 * Schema migration that adds a required boolean IsDefault column to the ModelConfigs table on
 * apply and removes it on rollback.
 */
#nullable disable
#pragma warning disable CA1814 // Prefer jagged arrays over multidimensional

namespace Soldevel.BackEnd.Migrations
{
    /// <inheritdoc />
    [Microsoft.EntityFrameworkCore.Infrastructure.DbContext(typeof(Lada.Framework.Data.Mappings.DbContexts.LadaDbContext))]
    [Microsoft.EntityFrameworkCore.Migrations.Migration("20260714104249_AddIsDefaultToModelConfig")]
    public partial class AddIsDefaultToModelConfig : Microsoft.EntityFrameworkCore.Migrations.Migration
    {
        /// <inheritdoc />
        protected override void Up(Microsoft.EntityFrameworkCore.Migrations.MigrationBuilder migrationBuilder)
        {
            // The default of false fills existing rows, which lets a non-nullable column be added
            // to a table that already holds data; "bit" is the SQL Server boolean type.
            migrationBuilder.AddColumn<bool>(
                name: "IsDefault",
                table: "ModelConfigs",
                type: "bit",
                nullable: false,
                defaultValue: false);
        }

        /// <inheritdoc />
        protected override void Down(Microsoft.EntityFrameworkCore.Migrations.MigrationBuilder migrationBuilder)
        {
            // Rolling back discards every stored IsDefault value, so re-applying Up resets all
            // rows to false.
            migrationBuilder.DropColumn(
                name: "IsDefault",
                table: "ModelConfigs");
        }
    }
}
