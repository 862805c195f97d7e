/*
 * Rolls back a schema change by dropping the UserTrack table and removing the DepositUserId column
 * from Income.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Soldevel.BackEnd.Migrations
{
    /// <inheritdoc />
    public partial class AddUserTrack : Migration
    {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropTable(
                name: "UserTrack");

            // Dropping the column also deletes every value stored in it for existing Income rows.
            migrationBuilder.DropColumn(
                name: "DepositUserId",
                table: "Income");
        }
    }
}
