/*
 * Adds to the FuelRefills table a non-nullable bit flag that defaults to false, a nullable
 * uniqueidentifier column and a non-unique index on that column, and Down removes all three again.
 */
using System;
using Lada.Framework.Data.Mappings.DbContexts;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Soldevel.BackEnd.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(LadaDbContext))]
    [Migration("20260712143306_AddFuelRefillPayrollLock")]
    public partial class AddFuelRefillPayrollLock : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // NOT NULL with a default of false, so rows already in the table are filled with false
            // when the column is added.
            migrationBuilder.AddColumn<bool>(
                name: "IsPayrollLocked",
                table: "FuelRefills",
                type: "bit",
                nullable: false,
                defaultValue: false);

            // Nullable, so existing rows get NULL; only an index is created for it, not a foreign
            // key constraint.
            migrationBuilder.AddColumn<Guid>(
                name: "LockedByPayrollId",
                table: "FuelRefills",
                type: "uniqueidentifier",
                nullable: true);

            migrationBuilder.CreateIndex(
                name: "IX_FuelRefills_LockedByPayrollId",
                table: "FuelRefills",
                column: "LockedByPayrollId");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropped first because SQL Server will not drop LockedByPayrollId while this index
            // still references it.
            migrationBuilder.DropIndex(
                name: "IX_FuelRefills_LockedByPayrollId",
                table: "FuelRefills");

            migrationBuilder.DropColumn(
                name: "IsPayrollLocked",
                table: "FuelRefills");

            migrationBuilder.DropColumn(
                name: "LockedByPayrollId",
                table: "FuelRefills");
        }
    }
}
