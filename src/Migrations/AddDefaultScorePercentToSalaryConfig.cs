/*
 * Entity Framework Core migration that adds a required decimal DefaultScorePercent column to
 * EmployeeSalaryConfig in Up and drops it again in Down.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Soldevel.BackEnd.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(Lada.Framework.Data.Mappings.DbContexts.LadaDbContext))]
    [Migration("20260523060345_AddDefaultScorePercentToSalaryConfig")]
    public partial class AddDefaultScorePercentToSalaryConfig : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The column is non-nullable, so existing rows get 0. The decimal(18,2) type keeps two
            // fractional digits, so 12.5 is stored as 12.50.
            migrationBuilder.AddColumn<decimal>(
                name: "DefaultScorePercent",
                table: "EmployeeSalaryConfig",
                type: "decimal(18,2)",
                nullable: false,
                defaultValue: 0m);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Rolling back deletes the column with every value stored in it.
            migrationBuilder.DropColumn(
                name: "DefaultScorePercent",
                table: "EmployeeSalaryConfig");
        }
    }
}
