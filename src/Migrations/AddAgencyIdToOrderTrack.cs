/*
 * Adds an optional AgencyId link from OrderTrack rows to Agency rows as an EF Core migration: Up
 * creates the column, an index on it, then the foreign key. Down undoes these steps in reverse
 * order.
 */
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
            // Being nullable, the column can be added to a table that already holds rows; those
            // rows get null instead of needing a default agency.
            migrationBuilder.AddColumn<int>(
                name: "AgencyId",
                table: "OrderTrack",
                type: "int",
                nullable: true);

            migrationBuilder.CreateIndex(
                name: "IX_OrderTrack_AgencyId",
                table: "OrderTrack",
                column: "AgencyId");

            // Every non-null AgencyId must match an existing Agency Id; null values are not
            // checked.
            migrationBuilder.AddForeignKey(
                name: "FK_OrderTrack_Agency_AgencyId",
                table: "OrderTrack",
                column: "AgencyId",
                principalTable: "Agency",
                principalColumn: "Id");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The constraint goes first because it depends on the column being dropped below.
            migrationBuilder.DropForeignKey(
                name: "FK_OrderTrack_Agency_AgencyId",
                table: "OrderTrack");

            migrationBuilder.DropIndex(
                name: "IX_OrderTrack_AgencyId",
                table: "OrderTrack");

            // Dropping the column discards any stored AgencyId values, so rolling back loses those
            // links.
            migrationBuilder.DropColumn(
                name: "AgencyId",
                table: "OrderTrack");
        }
    }
}
