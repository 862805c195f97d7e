/*
 * Adds a nullable QrCode text column to the FuelCards table and removes it on rollback, using
 * guarded raw SQL when ActiveProvider equals "SqlServer" and the schema builder for any other
 * provider.
 */
using Lada.Framework.Data.Mappings.DbContexts;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Soldevel.BackEnd.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(LadaDbContext))]
    [Migration("20260711085744_AddFuelCardQrCode")]
    public partial class AddFuelCardQrCode : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            if (ActiveProvider == "SqlServer")
            {
                // COL_LENGTH yields NULL only when the column is absent, so the ALTER runs just
                // then, and applying this script to a table that already has QrCode changes
                // nothing.
                migrationBuilder.Sql(
                    """IF COL_LENGTH(N'[FuelCards]', N'QrCode') IS NULL ALTER TABLE [FuelCards] ADD [QrCode] nvarchar(max) NULL;""",
                    suppressTransaction: false);
            }
            else
            {
                // Any other provider gets a TEXT column straight from the builder, with no
                // existence check, unlike the SQL branch.
                migrationBuilder.AddColumn<string>(
                    name: "QrCode",
                    table: "FuelCards",
                    type: "TEXT",
                    nullable: true);
            }
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            if (ActiveProvider == "SqlServer")
            {
                // Mirrors the Up guard: the DROP runs only when COL_LENGTH finds the column, so
                // reverting twice leaves the table unchanged.
                migrationBuilder.Sql(
                    """IF COL_LENGTH(N'[FuelCards]', N'QrCode') IS NOT NULL ALTER TABLE [FuelCards] DROP COLUMN [QrCode];""",
                    suppressTransaction: false);
            }
            else
            {
                migrationBuilder.DropColumn(
                    name: "QrCode",
                    table: "FuelCards");
            }
        }
    }
}
