/*
 * Entity Framework Core migration that adds a required integer GlobalOrder column to the
 * TrainingSection table in Up and drops it in Down, so the two steps undo each other.
 */
using Lada.Framework.Data.Mappings.DbContexts;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Soldevel.BackEnd.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(LadaDbContext))]
    [Migration("20260511074455_Section_AddGlobalOrder")]
    public partial class Section_AddGlobalOrder : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Because the column is not nullable, the default of 0 fills it in for rows that
            // already exist.
            migrationBuilder.AddColumn<int>(
                name: "GlobalOrder",
                table: "TrainingSection",
                type: "int",
                nullable: false,
                defaultValue: 0);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the column discards any stored order values; running Up again sets every
            // row back to 0.
            migrationBuilder.DropColumn(
                name: "GlobalOrder",
                table: "TrainingSection");
        }
    }
}
