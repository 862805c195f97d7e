/*
 * Rolls back the sync engine schema by dropping the sync log, destination and outbox tables.
 */
#nullable disable
using Microsoft.EntityFrameworkCore.Migrations;

namespace Soldevel.BackEnd.Migrations
{
    /// <inheritdoc />
    public partial class AddSyncEngine : Migration
    {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Each DropTable removes the table together with its rows, so rolling back discards
            // all stored sync data.
            migrationBuilder.DropTable(
                name: "SyncLogs");

            migrationBuilder.DropTable(
                name: "SyncDestinations");

            migrationBuilder.DropTable(
                name: "SyncOutboxEntries");
        }
    }
}
