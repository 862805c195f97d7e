/*
 * An Entity Framework Core migration for the LadaDbContext model that adds an optional integer
 * AgencyId column to the OrderTrack table, and removes it again on rollback.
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
    [Migration("20260522101158_AddAgencyIdToOrderTrack")]
    public partial class AddAgencyIdToOrderTrack : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The column is nullable, so existing OrderTrack rows need no default value when it is
            // added.
            migrationBuilder.AddColumn<int>(
                name: "AgencyId",
                table: "OrderTrack",
                type: "int",
                nullable: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the column discards any AgencyId values stored since Up ran.
            migrationBuilder.DropColumn(
                name: "AgencyId",
                table: "OrderTrack");
        }
    }
}
