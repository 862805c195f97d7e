/*
 * Adds a non-nullable int column named AddressLevelType to four tables: Premises, OrderAddress,
 * CustomerAddress and Agency. Down drops the same four columns again. The DbContext attribute
 * binds the migration to LadaDbContext, and the Migration attribute gives the id that orders it
 * among that context's migrations.
 */
using Lada.Framework.Data.Mappings.DbContexts;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Soldevel.BackEnd.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(LadaDbContext))]
    [Migration("20260505103304_AddAddressLevelType")]
    public partial class AddAddressLevelType : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Giving the non-nullable column a default of 0 lets it be added to a table that
            // already holds rows, because each existing row gets 0.
            migrationBuilder.AddColumn<int>(
                name: "AddressLevelType",
                table: "Premises",
                type: "int",
                nullable: false,
                defaultValue: 0);

            // Each AddColumn call touches a different table, so the order of these calls does not
            // matter.
            migrationBuilder.AddColumn<int>(
                name: "AddressLevelType",
                table: "OrderAddress",
                type: "int",
                nullable: false,
                defaultValue: 0);

            migrationBuilder.AddColumn<int>(
                name: "AddressLevelType",
                table: "CustomerAddress",
                type: "int",
                nullable: false,
                defaultValue: 0);

            migrationBuilder.AddColumn<int>(
                name: "AddressLevelType",
                table: "Agency",
                type: "int",
                nullable: false,
                defaultValue: 0);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the column discards its stored values, so applying Up again resets every
            // row to 0.
            migrationBuilder.DropColumn(
                name: "AddressLevelType",
                table: "Premises");

            migrationBuilder.DropColumn(
                name: "AddressLevelType",
                table: "OrderAddress");

            migrationBuilder.DropColumn(
                name: "AddressLevelType",
                table: "CustomerAddress");

            // Down names the same four tables as Up so that the rollback is complete.
            migrationBuilder.DropColumn(
                name: "AddressLevelType",
                table: "Agency");
        }
    }
}
