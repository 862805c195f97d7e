/*
 * Schema migration that adds a required integer LevelType column to EndPoints with an index. Down
 * undoes both steps in reverse order.
 */
using Lada.Framework.Data.Mappings.DbContexts;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Soldevel.BackEnd.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(LadaDbContext))]
    [Migration("20260508053640_AddLevelTypeToEndPoints")]
    public partial class AddLevelTypeToEndPoints : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The column is non-nullable, so existing rows are filled with 0.
            migrationBuilder.AddColumn<int>(
                name: "LevelType",
                table: "EndPoints",
                type: "int",
                nullable: false,
                defaultValue: 0);

            // Lets queries that filter or sort by LevelType use an index.
            migrationBuilder.CreateIndex(
                name: "IX_EndPoints_LevelType",
                table: "EndPoints",
                column: "LevelType");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The index depends on LevelType, so it must go before the column.
            migrationBuilder.DropIndex(
                name: "IX_EndPoints_LevelType",
                table: "EndPoints");

            // Stored LevelType values are lost here; running Up again resets them to 0.
            migrationBuilder.DropColumn(
                name: "LevelType",
                table: "EndPoints");
        }
    }
}
