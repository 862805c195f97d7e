/*
 * Reverts this EF Core migration by dropping two tables, BrandAsset and then BrandRegistry,
 * through the migration builder.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Soldevel.BackEnd.Migrations
{
    /// <inheritdoc />
    public partial class AddBrandRegistryTables : Migration
    {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The two tables are dropped in this fixed order, BrandAsset before BrandRegistry.
            migrationBuilder.DropTable(
                name: "BrandAsset");

            migrationBuilder.DropTable(
                name: "BrandRegistry");
        }
    }
}
