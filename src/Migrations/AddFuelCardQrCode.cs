/*
 * Undoes a schema change by dropping the fuel card handover media and handover tables, then the
 * QrCode index and the QrCode column on FuelCards.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Soldevel.BackEnd.Migrations
{
    /// <inheritdoc />
    public partial class AddFuelCardQrCode : Migration
    {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropTable(
                name: "FuelCardHandoverMedia");

            migrationBuilder.DropTable(
                name: "FuelCardHandover");

            // The index is dropped before the column, which keeps the index from still pointing at
            // a removed column.
            migrationBuilder.DropIndex(
                name: "IX_FuelCards_QrCode",
                table: "FuelCards");

            migrationBuilder.DropColumn(
                name: "QrCode",
                table: "FuelCards");
        }
    }
}
